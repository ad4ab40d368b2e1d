using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Radzen.Design;
using System.Text.Json;

namespace Radzen.Server;

/// <summary>
/// What the IDE asks of the opened solution: its projects, files, code and data sources. One
/// ProjectServer serves each project of the SolutionContext.
/// </summary>
public partial class SolutionFacade : IDesignTimeContext
{
    private IList<ProjectServer> servers = new List<ProjectServer>();

    public SolutionFacade(SolutionContext context)
    {
        Context = context;
    }

    public SolutionContext Context { get; }

    public event EventHandler<ProjectContext> ProjectChanged;

    /// <summary>
    /// Opens a .csproj or .sln with one ProjectServer per project and builds it. The IDE gets the
    /// end of the build from the hub; a flat project (the analyzer's) is built before this returns
    /// and a build error throws.
    /// </summary>
    public async Task<IEnumerable<ProjectResult>> LoadProject(string fileName, bool overrideLifeCycle = false, bool flatProject = false)
    {
        servers = new List<ProjectServer>();

        await Context.OpenAsync(fileName, overrideLifeCycle, this, Activate);

        await Context.BuildAsync(fileName, flatProject, null);

        return await Context.GetProjectFiles();
    }

    private void Activate(ProjectContext context)
    {
        // Each build of the project raises ProjectChanged, once its output exists.
        context.ProjectReady = () =>
        {
            ProjectChanged?.Invoke(this, context);

            return Task.CompletedTask;
        };

        servers = servers.Where(server => server.Context.Project.FilePath != context.Project.FilePath).Append(new ProjectServer(Context, context)).ToList();
    }

    public void ChangeFramework(string fileName, string framework, bool overrideLifeCycle)
    {
        Context.ChangeFramework(fileName, framework, overrideLifeCycle, this, context =>
        {
            Activate(context);

            _ = context.Rebuild();
        });
    }

    /// <summary>
    /// The project whose folder is or holds the path, or null.
    /// </summary>
    public ProjectServer ServerOf(string path)
    {
        return servers.Where(server => (path + Path.DirectorySeparatorChar).StartsWith(server.Context.ProjectPath + Path.DirectorySeparatorChar))
            .OrderByDescending(server => server.Context.ProjectPath.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// The project once its compilation and Razor engines are built: until the first build after
    /// /openProject ends they are not, and a rebuild (after a save) replaces them.
    /// </summary>
    private static async Task<ProjectServer> WhenReady(ProjectServer server)
    {
        while (!server.Context.IsReady)
        {
            await Task.Delay(100);
        }

        return server;
    }

    public Project WebAssemblyProject() => Context.GetWebAssemblyProject();

    public IEnumerable<PropertyDescriptor> GetProperties(string type)
    {
        var symbol = servers.Select(server => server.Context.Compilation?.GetTypeByMetadataName(type)).FirstOrDefault(symbol => symbol != null);

        return symbol?.GetMembers().OfType<IPropertySymbol>().Select(property => new PropertyDescriptor { Name = property.Name, Type = property.Type.ToDisplayString() }) ?? Enumerable.Empty<PropertyDescriptor>();
    }

    public async Task<string> OpenFileAsync(string fileName, bool cache)
    {
        try
        {
            var server = ServerOf(fileName);

            return server != null ? await server.OpenFileAsync(fileName, cache) : await File.ReadAllTextAsync(fileName);
        }
        catch (IOException ex)
        {
            throw new ApplicationException($"Cannot open {fileName}.", ex);
        }
    }

    public void UpdateFile(string fileName, string source) => ServerOf(fileName)?.Context.UpdateFile(fileName, source);

    public void CloseFile(string fileName) => ServerOf(fileName)?.Context.CloseFile(fileName);

    /// <summary>
    /// Writes the file; the project's watcher then reports the change and rebuilds.
    /// </summary>
    public async Task SaveFile(string fileName, string source)
    {
        await File.WriteAllTextAsync(fileName, source);

        UpdateFile(fileName, source);
    }

    public void Delete(string fileName)
    {
        if (Directory.Exists(fileName))
        {
            Directory.Delete(fileName, true);
        }
        else
        {
            File.Delete(fileName);
        }

        CloseFile(fileName);
    }

    /// <summary>
    /// The other files of the same component: the .razor file and its code-behind, the scoped
    /// .razor.css and .razor.js, and other files declaring the same partial class.
    /// </summary>
    public async Task<IEnumerable<string>> GetRelatedFiles(string fileName)
    {
        var razor = fileName.EndsWith(".razor.cs") ? fileName[..^3] : fileName;
        var files = new[] { razor, razor + ".cs", razor + ".css", razor + ".js" }.Where(File.Exists).ToList();
        var server = ServerOf(fileName);
        var compilation = server?.Context.Compilation;
        var tree = compilation?.SyntaxTrees.FirstOrDefault(tree => tree.FilePath == fileName);

        if (compilation != null && fileName.EndsWith(".razor"))
        {
            // A .razor file has no tree under its own path; its design-time tree stands in.
            (compilation, _, tree) = server.GetCompilation(fileName);
        }

        if (tree != null)
        {
            foreach (var declaration in (await tree.GetRootAsync()).DescendantNodes().OfType<ClassDeclarationSyntax>())
            {
                declaration.TryGetFullName(out var fullName);

                var classes = await Analyzer.GetClassDeclarationSyntax(compilation, fullName);

                // A generated part names its .razor file in its first directive, #pragma checksum.
                files.AddRange(classes.Select(c => ((CompilationUnitSyntax)c.SyntaxTree.GetRoot()).GetFirstDirective() is PragmaChecksumDirectiveTriviaSyntax checksum ? checksum.File.ValueText : c.SyntaxTree.FilePath).Where(path => File.Exists(path) && !path.EndsWith(".g.cs")));
            }
        }

        return files.Where(path => path != fileName).Distinct().ToList();
    }

    /// <summary>
    /// The @page routes of the project's components as a JSON array of route and type.
    /// </summary>
    public string Routes(string fileName)
    {
        var compilation = ServerOf(fileName).Context.Compilation;
        var routes = Analyzer.GetExportedTypes(compilation, false)
            .Select(name => compilation.GetTypeByMetadataName(name))
            .Where(type => type != null)
            .SelectMany(type => type.GetAttributes()
                .Where(attribute => attribute.AttributeClass?.ToDisplayString() == "Microsoft.AspNetCore.Components.RouteAttribute")
                .Select(attribute => new { Route = attribute.ConstructorArguments[0].Value as string, Type = type.ToDisplayString() }));

        return JsonSerializer.Serialize(routes, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    public string Toolbox(string fileName)
    {
        var context = ServerOf(fileName).Context;

        return context.RawProjectEngine.SerializeComponentDescriptors(context.Compilation);
    }

    public IEnumerable<string> GetExportedTypes(string fileName) => Analyzer.GetExportedTypes(ServerOf(fileName).Context.Compilation, false);

    /// <summary>
    /// The path of the referenced assembly with that name, or null.
    /// </summary>
    public string Find(string value)
    {
        return servers.SelectMany(server => server.Context.Compilation?.References ?? Enumerable.Empty<MetadataReference>())
            .OfType<PortableExecutableReference>()
            .Select(reference => reference.FilePath)
            .FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == value);
    }

    /// <summary>
    /// Runs the action on the file's project once it has been built for rendering.
    /// </summary>
    public async Task DispatchWhenReadyToRender(string fileName, Func<ProjectServer, Task> action)
    {
        var server = ServerOf(fileName);

        while (!server.Context.IsReadyToRender)
        {
            await Task.Delay(100);
        }

        await action(server);
    }
}
