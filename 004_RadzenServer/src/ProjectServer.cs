using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Radzen.Server;

/// <summary>
/// Serves one project of the opened solution: its files, members and headless rendering.
/// </summary>
public class ProjectServer
{
    public ProjectServer(SolutionContext solution, ProjectContext context)
    {
        Solution = solution;
        Context = context;
    }

    public SolutionContext Solution { get; }

    public ProjectContext Context { get; }

    /// <summary>
    /// The first of the paths that exists, or null.
    /// </summary>
    public static string Probe(params string[] paths) => paths.FirstOrDefault(File.Exists);

    public Task<string> OpenFileAsync(string fileName, bool cache) => Context.OpenFileAsync(fileName, null, cache);

    /// <summary>
    /// The .razor file of a page's .razor.cs, else the file itself.
    /// </summary>
    public static string RazorOf(string fileName) => fileName.EndsWith(".razor.cs") ? fileName[..^3] : fileName;

    /// <summary>
    /// The full name of the first class of the tree.
    /// </summary>
    public static string ClassOf(SyntaxTree tree)
    {
        string name = null;

        tree.GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault()?.TryGetFullName(out name);

        return name;
    }

    /// <summary>
    /// The project's compilation with the file and the other part of its page (.razor and
    /// .razor.cs) parsed from the editor buffers, the file from source when given. A .razor file
    /// is its design-time generated C# under the .razor path, in place of the Razor generator's
    /// tree. Answers the file's Razor document (null for a .cs file) and tree.
    /// </summary>
    public (CSharpCompilation compilation, RazorCodeDocument codeDocument, SyntaxTree tree) GetCompilation(string fileName, string source = null)
    {
        var razor = RazorOf(fileName);
        var other = razor == fileName ? fileName + ".cs" : razor;
        var compilation = Context.Compilation;

        if (File.Exists(other))
        {
            compilation = Replace(compilation, other, Context.ReadFile(other)).compilation;
        }

        return Replace(compilation, fileName, source ?? Context.ReadFile(fileName));
    }

    private (CSharpCompilation compilation, RazorCodeDocument codeDocument, SyntaxTree tree) Replace(CSharpCompilation compilation, string fileName, string source)
    {
        RazorCodeDocument codeDocument = null;

        if (fileName.EndsWith(".razor"))
        {
            codeDocument = Context.ProcessFile(fileName, source, Context.RawProjectEngine, true);
            source = codeDocument.GetCSharpDocument().GeneratedCode;
        }

        var tree = CSharpSyntaxTree.ParseText(source, (CSharpParseOptions)Context.Project.ParseOptions, fileName);
        var generated = Path.Combine("RazorSourceGenerator", Path.ChangeExtension(Path.GetRelativePath(Context.ProjectPath, fileName), null) + "_razor.g.cs");
        var existing = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == fileName || t.FilePath.EndsWith(generated));

        return (existing != null ? compilation.ReplaceSyntaxTree(existing, tree) : compilation.AddSyntaxTrees(tree), codeDocument, tree);
    }

    /// <summary>
    /// Maps an offset of a .razor file's generated C# to the .razor text through the source
    /// mappings; an offset outside them, or of a .cs file, stays as it is.
    /// </summary>
    public static int MapToRazor(RazorCodeDocument codeDocument, int position)
    {
        var mapping = codeDocument?.GetCSharpDocument().SourceMappings
            .FirstOrDefault(m => m.GeneratedSpan.AbsoluteIndex <= position && position <= m.GeneratedSpan.AbsoluteIndex + m.GeneratedSpan.Length);

        return mapping != null ? mapping.OriginalSpan.AbsoluteIndex + position - mapping.GeneratedSpan.AbsoluteIndex : position;
    }

    /// <summary>
    /// The members of the file's class (all its parts) of the given kinds that a value of the
    /// filter type converts to, without Razor's design-time helpers. Offsets of a page's .razor
    /// members are mapped to the .razor text, those of the other parts stay as they are.
    /// </summary>
    public async Task<IEnumerable<Member>> GetMembers(string fileName, string filter = null, MemberKind kind = MemberKind.All)
    {
        var razor = RazorOf(fileName);
        var (compilation, codeDocument, tree) = GetCompilation(File.Exists(razor) ? razor : fileName);

        Task<IList<Member>> Serialize(Func<int, int> offset) => MemberSerializer.Serialize(Context.Compilation, compilation, Context.DefaultRootNamespace, ClassOf(tree), filter, offset, kind);

        var members = (await Serialize(position => MapToRazor(codeDocument, position))).Where(member => member.FileName == razor)
            .Concat((await Serialize(position => position)).Where(member => member.FileName != razor));

        return members.Where(member => !CompletionProviderService.DesignTimeHelpers.Contains(member.Name)).OrderBy(member => member.Offset).ToList();
    }

    /// <summary>
    /// Renders the file headless in its layout; a page that throws while rendering throws here.
    /// </summary>
    public async Task Crawl(string fileName, string source)
    {
        var (host, router) = await Connect(new CircuitClientProxy(new ProjectAnalyzer.NullClientProxy(), null));

        using (host)
        {
            await Route(router, await Compile(fileName, source), true);
        }
    }

    /// <summary>
    /// A canvas in the user app's own services (its Startup or Program hooks and appsettings) with
    /// the root Router added, which sends attachComponent to the client.
    /// </summary>
    public async Task<(CircuitHost host, RouterService router)> Connect(CircuitClientProxy client)
    {
        var services = new ServiceCollection();
        var appSettings = new[] { "appsettings.json", "appsettings.Development.json" }.Select(file => Path.Combine(Context.ProjectPath, file));

        services.AddRadzenServices(Context.Assembly.GetType($"{Context.DefaultRootNamespace}.Startup"), Context.Assembly.GetType(Context.ProgramType), appSettings, Solution.logger);
        // IStringLocalizer reads the .resx beside the component in the culture set by /setCulture.
        services.AddSingleton<Microsoft.Extensions.Localization.IStringLocalizerFactory>(new StringLocalizerFactory(Context));

        // The container is the host's scope: disposing the host disposes the app's services.
        var provider = services.BuildServiceProvider();
        var renderer = provider.GetRequiredService<RemoteRenderer>();
        var runtime = (RadzenJSRuntime)provider.GetRequiredService<IJSRuntime>();

        renderer.Initialize(client);
        runtime.Initialize(client);

        await renderer.AddComponentAsync<Router>(ParameterView.Empty);

        return (new CircuitHost(client, renderer, runtime, provider), provider.GetRequiredService<RouterService>());
    }

    /// <summary>
    /// Shows the component: a page in its own layout or the app's default one, a layout on its
    /// own; without layout both go in EmptyLayout.
    /// </summary>
    public async Task Route(RouterService router, Type type, bool layout)
    {
        if (typeof(LayoutComponentBase).IsAssignableFrom(type))
        {
            router.Route(null, type, layout);
        }
        else
        {
            router.Route(type, await DefaultLayout(), layout);
        }
    }

    /// <summary>
    /// Compiles the source of a .razor file with the design-time markers into an assembly of its
    /// own that references the project's, and answers the file's component type.
    /// </summary>
    public async Task<Type> Compile(string fileName, string source)
    {
        // Generic type arguments of the markers are inferred in the project's code with this source.
        var infer = new Lazy<(CSharpCompilation, RazorCodeDocument, SyntaxTree)>(() => GetCompilation(fileName, source));

        SyntaxTree tree;

        // analyze --parallel compiles several files at once; Infer and the metadata cache are shared.
        lock (Context.InjectMetadataFeature)
        {
            Context.InjectMetadataFeature.Infer = InjectMetadataFeature.CreateInfer(() => infer.Value);

            tree = Generate(fileName, source, Context.PageProjectEngine);
        }

        var name = ClassOf(tree);

        // The other parts of a partial component, e.g. its code-behind, come from the project.
        var parts = Context.DesignCompilation.GetTypeByMetadataName(name)?.DeclaringSyntaxReferences
            .Select(reference => reference.SyntaxTree)
            .Where(part => !part.FilePath.EndsWith("razor.g.cs")) ?? [];

        if (Context.OverrideLifeCycle)
        {
            tree = DesignTime.RemoveLifeCycleMethods(tree);
            parts = parts.Select(DesignTime.RemoveLifeCycleMethods);
        }

        var compilation = CSharpCompilation.Create($"{Context.Project.AssemblyName}.{Guid.NewGuid():N}", parts.Append(tree).Concat(Context.GlobalUsings), Context.References,
            Context.DesignCompilation.Options.WithOutputKind(OutputKind.DynamicallyLinkedLibrary));

        // The removed life-cycle methods give way to ones that fill the members through Generator.
        if (Context.OverrideLifeCycle)
        {
            compilation = compilation.ReplaceSyntaxTree(tree, await DesignTime.InitializeMembers(tree, compilation));
        }

        return Context.Compile(compilation).GetType(name);
    }

    /// <summary>
    /// The DefaultLayout of the app's RouteView (Routes.razor or App.razor), or null.
    /// </summary>
    private async Task<Type> DefaultLayout()
    {
        var file = Directory.EnumerateFiles(Context.ProjectPath, "*.razor", SearchOption.AllDirectories).FirstOrDefault(file => File.ReadAllText(file).Contains("DefaultLayout"));
        var name = file == null ? null : await Generate(file, File.ReadAllText(file), Context.RawProjectEngine).FindDefaultLayout(Context.DesignCompilation);

        return name == null ? null : Context.Assembly.GetType(name);
    }

    private SyntaxTree Generate(string fileName, string source, RazorProjectEngine engine)
    {
        return Context.ParseText(Context.ProcessFile(fileName, source, engine, false).GetCSharpDocument().GeneratedCode);
    }
}
