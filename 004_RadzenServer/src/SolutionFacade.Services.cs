using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.Configuration;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// OData, OpenAPI and REST sources: inferred from a document, or read from the opened app.
/// </summary>
public partial class SolutionFacade
{
    /// <summary>
    /// The opened app's server and WebAssembly compilations mark what was generated already; both
    /// are null when no project is open.
    /// </summary>
    public ODataService InferOData(string name, string data)
    {
        var server = CompilationOf(Context.GetServerProject());

        return new ODataParser().InferOData(CompilationOf(Context.GetWebAssemblyProject()) ?? server, server, Context.GetServerProject()?.DefaultNamespace, name, data);
    }

    public OpenApiService InferOpenApi(string name, string specificationUrl, string data) => OpenApiParser.InferOpenApi(name, specificationUrl, data);

    public IEnumerable<RestService> GetRestServices(string fileName)
    {
        var server = ServerOf(fileName);

        return RestParser.GetServices(server.Context.Compilation, ConfigurationOf(server.Context));
    }

    public IEnumerable<ODataService> GetODataServices(string fileName)
    {
        var server = ServerOf(fileName);

        return new ODataParser().GetServices(server.Context.Compilation, ConfigurationOf(server.Context));
    }

    public IEnumerable<OpenApiService> GetOpenApiServices(string fileName)
    {
        var server = ServerOf(fileName);

        return RestParser.GetOpenApiServices(server.Context.Compilation, ConfigurationOf(server.Context));
    }

    private CSharpCompilation CompilationOf(Project project) => Context.GetProjectContexts()?.FirstOrDefault(c => c.Project.FilePath == project?.FilePath)?.Compilation;

    /// <summary>
    /// The app's settings as it reads them: appsettings.json, then the Development file, beside
    /// the project or in wwwroot for WebAssembly.
    /// </summary>
    private static IConfiguration ConfigurationOf(ProjectContext context)
    {
        var builder = new ConfigurationBuilder();

        foreach (var file in new[] { "appsettings.json", "appsettings.Development.json", "wwwroot/appsettings.json", "wwwroot/appsettings.Development.json" })
        {
            builder.AddJsonFile(Path.Combine(context.ProjectPath, file), optional: true);
        }

        return builder.Build();
    }
}
