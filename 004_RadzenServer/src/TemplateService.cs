using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Razor;
using Microsoft.Extensions.DependencyInjection;

namespace Radzen.Server;

/// <summary>
/// Renders .cshtml code-generation templates and edits markup; every edit answers the new text.
/// </summary>
public class TemplateService
{
    /// <summary>
    /// Templates compile against every assembly the server runs with, so they can use the design
    /// model (Radzen.Design) and the MVC view types.
    /// </summary>
    static readonly Lazy<MetadataReference[]> references = new(() => ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))
        .Split(Path.PathSeparator).Select(path => (MetadataReference)MetadataReference.CreateFromFile(path)).ToArray());

    // Compiled pages by template text; each miss loads an assembly that stays for the process.
    static readonly ConcurrentDictionary<string, Type> pages = new();

    readonly RazorRenderer renderer;

    public TemplateService()
    {
        var services = new ServiceCollection();

        services.AddLogging();
        services.AddSingleton(new DiagnosticListener("Microsoft.AspNetCore"));
        services.AddSingleton<DiagnosticSource>(provider => provider.GetRequiredService<DiagnosticListener>());
        services.AddMvc();

        renderer = new RazorRenderer(services.BuildServiceProvider());
    }

    /// <summary>
    /// Compiles the text as an MVC view and renders it with the parameters as its dynamic Model.
    /// </summary>
    public async Task<string> RenderTemplateAsync(string file, string text, IDictionary<string, object> parameters)
    {
        var type = pages.GetOrAdd(text, _ => Compile(file, text));
        var model = new ExpandoObject();

        foreach (var parameter in parameters)
        {
            ((IDictionary<string, object>)model)[parameter.Key] = parameter.Value;
        }

        return await renderer.RenderPageAsync<object>(type, model);
    }

    static Type Compile(string file, string text)
    {
        // No tag helper references: templates write text, not HTML for a browser.
        var engine = new DefaultMetadataReferenceFeature().CreateTemplateProjectEngine("Templates", TemplateEngine.TemplatePath);
        var document = engine.Process(new InMemoryProjectItem(text, "/" + Path.GetFileName(file), FileKinds.Legacy));
        var compilation = CSharpCompilation.Create("Template" + Guid.NewGuid().ToString("N"), new[] { CSharpSyntaxTree.ParseText(document.GetCSharpDocument().GeneratedCode) },
            references.Value, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);

        if (!result.Success)
        {
            throw new CompilationFailedException(result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error));
        }

        stream.Seek(0, SeekOrigin.Begin);

        return AssemblyLoadContext.Default.LoadFromStream(stream).GetTypes().First(t => typeof(IRazorPage).IsAssignableFrom(t));
    }

    public async Task<string> RenderPartialAsync(string path, IDictionary<string, object> parameters)
    {
        return await RenderTemplateAsync(path, await File.ReadAllTextAsync(path), parameters);
    }

    /// <summary>
    /// A transformation's template path is relative to the template's folder.
    /// </summary>
    public string ResolvePath(string source, string template)
    {
        return Path.Combine(source, template);
    }

    /// <summary>
    /// Adds "@attribute [Authorize]" after the @page lines of a page.
    /// </summary>
    public string AddAuthorize(string source)
    {
        if (HasAuthorizeAttribute(source))
        {
            return source;
        }

        var pageDirectives = Regex.Matches(source, @"^@page.*$\n?", RegexOptions.Multiline);
        var index = pageDirectives.Count > 0 ? pageDirectives[^1].Index + pageDirectives[^1].Length : 0;

        return source.Insert(index, (index > 0 && source[index - 1] != '\n' ? "\n" : "") + "@attribute [Authorize]\n");
    }

    public bool HasAuthorizeAttribute(string source)
    {
        return Regex.IsMatch(source, @"@attribute\s+\[Authorize");
    }

    /// <summary>
    /// Adds a link per page to the first &lt;nav&gt; of the layout, unless one to that page is
    /// there already.
    /// </summary>
    public string AddToNavigation(string filePath, string existingContent, IEnumerable<string> entities)
    {
        var content = existingContent;

        foreach (var entity in entities)
        {
            var href = entity.ToLowerInvariant();

            if (!content.Contains($"href=\"{href}\""))
            {
                content = AppendMarkup(filePath, content, "nav", $"<a href=\"{href}\">{entity}</a>");
            }
        }

        return content;
    }

    /// <summary>
    /// Inserts the content as the first child of the first element the selector names: a tag
    /// name, or #id.
    /// </summary>
    public string InsertMarkup(string path, string source, string selector, string content)
    {
        var element = FindElement(source, selector);

        if (element == null)
        {
            return source;
        }

        var (start, _) = element.Value;
        var indent = Indent(source, start) + "    ";

        return source.Insert(start, "\n" + indent + content.Trim().Replace("\n", "\n" + indent));
    }

    /// <summary>
    /// Appends the content as the last child of the first element the selector names.
    /// </summary>
    public string AppendMarkup(string path, string source, string selector, string content)
    {
        var element = FindElement(source, selector);

        if (element == null)
        {
            return source;
        }

        var (start, end) = element.Value;
        var indent = Indent(source, start) + "    ";
        var before = source.Substring(0, end).TrimEnd(' ', '\t');

        return before + (before.EndsWith('\n') ? "" : "\n") + indent + content.Trim().Replace("\n", "\n" + indent) + "\n" + Indent(source, start) + source.Substring(end);
    }

    /// <summary>
    /// The span between the end of the element's start tag and the start of its end tag.
    /// </summary>
    static (int start, int end)? FindElement(string source, string selector)
    {
        var open = selector.StartsWith('#') ? $@"<([\w.:-]+)[^>]*\sid=""{Regex.Escape(selector.Substring(1))}""[^>]*>" : $@"<({Regex.Escape(selector)})(\s[^>]*)?>";
        var match = Regex.Match(source, open);

        if (!match.Success || match.Value.EndsWith("/>"))
        {
            return null;
        }

        var tag = Regex.Escape(match.Groups[1].Value);
        var depth = 1;

        foreach (Match next in Regex.Matches(source.Substring(match.Index + match.Length), $@"<{tag}(\s[^>]*)?(?<!/)>|</{tag}\s*>"))
        {
            depth += next.Value.StartsWith("</") ? -1 : 1;

            if (depth == 0)
            {
                return (match.Index + match.Length, match.Index + match.Length + next.Index);
            }
        }

        return null;
    }

    /// <summary>
    /// The white space that starts the line of the given position.
    /// </summary>
    static string Indent(string source, int position)
    {
        var line = source.LastIndexOf('\n', Math.Max(position - 1, 0)) + 1;

        return Regex.Match(source.Substring(line), @"^[ \t]*").Value;
    }

    /// <summary>
    /// Appends the text on a line of its own unless the source has it already.
    /// </summary>
    public string InsertText(string source, string content)
    {
        if (source.Contains(content.Trim()))
        {
            return source;
        }

        return source + (source.Length == 0 || source.EndsWith('\n') ? "" : "\n") + content.Trim() + "\n";
    }
}
