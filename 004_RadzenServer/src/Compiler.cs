using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Radzen.Server;

/// <summary>
/// Compiles a component's Razor source against the opened project for the older command endpoint.
/// </summary>
public class Compiler(SolutionFacade facade)
{
    /// <summary>
    /// The source is compiled as __Component.razor in the project's folder into an assembly of its
    /// own, loaded beside the project's, and its component type is answered.
    /// </summary>
    public Type Compile(string code)
    {
        var context = facade.Context.GetProjectContexts().First();
        var document = context.ProcessFile(Path.Combine(context.ProjectPath, "__Component.razor"), code, context.RawProjectEngine, false);
        var tree = context.ParseText(document.GetCSharpDocument().GeneratedCode);
        var compilation = CSharpCompilation.Create("__Component" + Guid.NewGuid().ToString("N"), context.GlobalUsings.Append(tree), context.References, context.Compilation.Options.WithOutputKind(OutputKind.DynamicallyLinkedLibrary));

        return context.Compile(compilation).GetTypes().First(type => typeof(IComponent).IsAssignableFrom(type));
    }
}
