using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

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

    // Filled by the design canvas issue (4).
    public Task Crawl(string fileName, string source) => throw new NotImplementedException();
}
