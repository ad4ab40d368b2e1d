using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// What the IDE asks of the opened solution: its projects, files, code and data sources. One
/// ProjectServer serves each project of the SolutionContext.
/// </summary>
public partial class SolutionFacade
{
    public SolutionFacade(SolutionContext context)
    {
        Context = context;
    }

    public SolutionContext Context { get; }

    public event EventHandler<ProjectContext> ProjectChanged;

    // Filled by the project and file issue (3).
    public Task<IEnumerable<ProjectResult>> LoadProject(string fileName, bool overrideLifeCycle = false, bool flatProject = false) => throw new NotImplementedException();
    public void ChangeFramework(string fileName, string framework, bool overrideLifeCycle) => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetRelatedFiles(string fileName) => throw new NotImplementedException();
    public Task<string> OpenFileAsync(string fileName, bool cache) => throw new NotImplementedException();
    public void UpdateFile(string fileName, string source) => throw new NotImplementedException();
    public void CloseFile(string fileName) => throw new NotImplementedException();
    public Task SaveFile(string fileName, string source) => throw new NotImplementedException();
    public void Delete(string fileName) => throw new NotImplementedException();
    public string Routes(string fileName) => throw new NotImplementedException();
    public ProjectServer ServerOf(string path) => throw new NotImplementedException();
    public Project WebAssemblyProject() => throw new NotImplementedException();
    public string Toolbox(string fileName) => throw new NotImplementedException();
    public IEnumerable<string> GetExportedTypes(string fileName) => throw new NotImplementedException();
    public string Find(string value) => throw new NotImplementedException();
    public Task DispatchWhenReadyToRender(string fileName, Func<ProjectServer, Task> action) => throw new NotImplementedException();

    // Filled by the design canvas issue (4).
    public Task<CircuitHost> Connect(string fileName, CircuitClientProxy proxy) => throw new NotImplementedException();
    public void Collect() => throw new NotImplementedException();
    public Task Render(string fileName, string source, bool layout) => throw new NotImplementedException();
    public Task<IEnumerable<string>> Layouts(string fileName) => throw new NotImplementedException();

    // Filled by the editor queries issue (5).
    public Task<string> MinimizeType(string fileName, string type) => throw new NotImplementedException();
    public Task<string> InferType(string fileName, string value) => throw new NotImplementedException();
    public Task<string> InferGeneric(string fileName, string value, string name) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetSymbols(string fileName, string token, string filter, int offset, string source) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetSymbols(string type) => throw new NotImplementedException();
    public Task<IDictionary<string, IEnumerable<MethodSymbol>>> GetCollectionSymbols(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<MethodData>> GetMethods(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<MethodData>> GetOverrides(string fileName) => throw new NotImplementedException();
    public Task<IEnumerable<Member>> GetMembers(string fileName, string filter) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetProperties(string fileName, string type) => throw new NotImplementedException();
    public Task<IEnumerable<SymbolData>> GetExpressionProperties(string fileName, string expression) => throw new NotImplementedException();
    public IEnumerable<string> GetCandidates(string fileName, string name, string type) => throw new NotImplementedException();

    // Filled by the statements issue (7).
    public Task<IEnumerable<Statement>> GetStatements(string fileName, string method) => throw new NotImplementedException();

    // Filled by the build and deploy issue (9).
    public IDictionary<string, string> GetConnectionStrings(string fileName) => throw new NotImplementedException();
    public Task<object> GetDeploymentProfiles(string fileName, IEnumerable<TemplateConfig> templates) => throw new NotImplementedException();

    // Filled by the databases issue (10).
    public Task<IEnumerable<Database>> GetDatabases(string fileName) => throw new NotImplementedException();
    public InferDatabaseResult InferDatabase(DatabaseService databaseService, InferDatabaseRequest request) => throw new NotImplementedException();
    public IEnumerable<Entity> GetEntities() => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetRoles() => throw new NotImplementedException();

    // Filled by the OData, OpenAPI and REST issue (11).
    public ODataService InferOData(string name, string data) => throw new NotImplementedException();
    public OpenApiService InferOpenApi(string name, string specificationUrl, string data) => throw new NotImplementedException();
    public IEnumerable<RestService> GetRestServices(string fileName) => throw new NotImplementedException();
    public IEnumerable<ODataService> GetODataServices(string fileName) => throw new NotImplementedException();
    public IEnumerable<OpenApiService> GetOpenApiServices(string fileName) => throw new NotImplementedException();

    // Filled by the theme, assets and localization issue (12).
    public AssetsResult GetAssets(string fileName, string wwwRoot) => throw new NotImplementedException();
    public IEnumerable<Image> GetImages() => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetCultures(string fileName) => throw new NotImplementedException();
    public Task SetCultureAsync(string fileName, string culture) => throw new NotImplementedException();
    public object GetLocalization(GetLocalizationRequest request) => throw new NotImplementedException();
    public Task SaveLocalization(LocalizationRequest request) => throw new NotImplementedException();
    public Task SetTheme(string fileName, Theme theme, string value) => throw new NotImplementedException();
    public Task ResetTheme(string fileName) => throw new NotImplementedException();
    public Task RemoveThemeProperty(string fileName, string name) => throw new NotImplementedException();
    public Task SetThemeProperty(string fileName, IDictionary<string, string> properties) => throw new NotImplementedException();
    public Task<IDictionary<string, string>> GetThemeProperties(string fileName) => throw new NotImplementedException();
}
