using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the OData, OpenAPI and REST issue (11).
    public ODataService InferOData(string name, string data) => throw new NotImplementedException();
    public OpenApiService InferOpenApi(string name, string specificationUrl, string data) => throw new NotImplementedException();
    public IEnumerable<RestService> GetRestServices(string fileName) => throw new NotImplementedException();
    public IEnumerable<ODataService> GetODataServices(string fileName) => throw new NotImplementedException();
    public IEnumerable<OpenApiService> GetOpenApiServices(string fileName) => throw new NotImplementedException();
}
