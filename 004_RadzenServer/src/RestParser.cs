using Microsoft.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// Reads the REST service classes of an app, the REST twin of ODataParser.
/// </summary>
public static class RestParser
{
    // Filled by the OData, OpenAPI and REST issue (11).
    public static RestAuthorization ParseAuthorization(string name, IConfiguration configuration) => throw new NotImplementedException();

    public static string ParsePath(SemanticModel model, IMethodSymbol method) => throw new NotImplementedException();
}
