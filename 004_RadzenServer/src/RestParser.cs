using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Extensions.Configuration;
using Radzen.Design;

namespace Radzen.Server;

/// <summary>
/// Reads the REST service classes of an app, the REST twin of ODataParser. A REST or OpenAPI
/// client is a *Service class built from an IHttpClientFactory or IConfiguration, with a
/// configured URL and no OData method; an OpenAPI client also has "{Name}:SchemaUrl" configured.
/// </summary>
public static class RestParser
{
    /// <summary>
    /// The "{name}:Authorization" section, read as the subtype its "Type" names; null without one.
    /// </summary>
    public static RestAuthorization ParseAuthorization(string name, IConfiguration configuration)
    {
        var section = configuration.GetSection($"{name}:Authorization");

        Enum.TryParse<RestAuthorizationType>(section["Type"], true, out var type);

        return type switch
        {
            RestAuthorizationType.Basic => section.Get<RestBasicAuthorization>(),
            RestAuthorizationType.ApiKey => section.Get<RestApiKeyAuthorization>(),
            RestAuthorizationType.OAuth2 => section.Get<RestOAuth2Authorization>(),
            _ => null
        };
    }

    /// <summary>
    /// The relative path the method builds its request URI from: the last argument of its first
    /// "new Uri(...)", with interpolations kept as "{expression}". Null when it creates no Uri or
    /// the argument is not a string.
    /// </summary>
    public static string ParsePath(SemanticModel model, IMethodSymbol method)
    {
        foreach (var syntax in method.DeclaringSyntaxReferences.Select(r => r.GetSyntax()))
        {
            var semanticModel = model.Compilation.GetSemanticModel(syntax.SyntaxTree);
            var uri = syntax.DescendantNodes().OfType<BaseObjectCreationExpressionSyntax>().FirstOrDefault(c => semanticModel.GetTypeInfo(c).Type?.ToString() == "System.Uri");
            var argument = uri?.ArgumentList?.Arguments.LastOrDefault()?.Expression;

            if (argument is InterpolatedStringExpressionSyntax interpolated)
            {
                return string.Concat(interpolated.Contents.Select(c => c is InterpolationSyntax i ? $"{{{i.Expression}}}" : c.ToString()));
            }

            if (argument != null)
            {
                return semanticModel.GetConstantValue(argument).Value as string;
            }
        }

        return null;
    }

    public static IReadOnlyList<RestService> GetServices(CSharpCompilation compilation, IConfiguration configuration)
    {
        return GetServiceSymbols(compilation, configuration).Where(s => configuration[$"{Name(s)}:SchemaUrl"] == null).Select(s => ParseService(compilation, s, configuration)).ToList();
    }

    public static IReadOnlyList<OpenApiService> GetOpenApiServices(CSharpCompilation compilation, IConfiguration configuration)
    {
        return GetServiceSymbols(compilation, configuration).Where(s => configuration[$"{Name(s)}:SchemaUrl"] != null).Select(s => ParseService(compilation, s, configuration)).Select(s => new OpenApiService
        {
            Name = s.Name,
            Url = s.Url,
            Proxy = s.Proxy,
            Authorization = s.Authorization,
            SchemaUrl = configuration[$"{s.Name}:SchemaUrl"]
        }).ToList();
    }

    private static string Name(INamedTypeSymbol symbol) => symbol.Name.Replace("Service", "");

    private static IEnumerable<INamedTypeSymbol> GetServiceSymbols(CSharpCompilation compilation, IConfiguration configuration)
    {
        var odata = new ODataParser();

        return compilation.GetSymbolsWithName(name => name.EndsWith("Service", StringComparison.Ordinal), SymbolFilter.Type)
            .Cast<INamedTypeSymbol>()
            .Where(symbol => symbol.Constructors.Any(c => c.Parameters.Any(p => p.Type.Name == "IHttpClientFactory" || p.Type.Name == "IConfiguration")))
            .Where(symbol => !odata.IsODataService(symbol) && !string.IsNullOrEmpty(odata.GetUrl(symbol, configuration)));
    }

    private static RestService ParseService(CSharpCompilation compilation, INamedTypeSymbol symbol, IConfiguration configuration)
    {
        var name = Name(symbol);
        var model = compilation.GetSemanticModel(symbol.DeclaringSyntaxReferences.First().SyntaxTree);
        // As in ODataParser, a path under "api/proxy/<name>" marks a proxied service; the methods
        // keep the path after that prefix.
        var prefix = $"api/proxy/{name.ToLowerInvariant()}";
        var paths = symbol.GetMembers().OfType<IMethodSymbol>().Select(method => (method, path: ParsePath(model, method))).Where(m => m.path != null).ToList();
        var schemas = new Dictionary<string, RestSchema>();

        return new RestService
        {
            Name = name,
            Url = new ODataParser().GetUrl(symbol, configuration),
            Proxy = paths.Any(m => m.path.StartsWith(prefix)),
            Authorization = ParseAuthorization(name, configuration),
            Methods = paths.Where(m => m.method.MethodKind == MethodKind.Ordinary && m.method.DeclaredAccessibility == Accessibility.Public)
                .Select(m => ParseMethod(m.method, m.path.StartsWith(prefix) ? m.path.Substring(prefix.Length).TrimStart('/') : m.path, schemas)).ToList(),
            Schemas = schemas
        };
    }

    private static RestMethod ParseMethod(IMethodSymbol method, string path, IDictionary<string, RestSchema> schemas)
    {
        var body = string.Concat(method.DeclaringSyntaxReferences.Select(r => r.GetSyntax().ToString()));
        // The verb is the first HttpMethod.X or HttpClient call such as GetFromJsonAsync or PostAsync.
        var verb = Regex.Match(body, @"HttpMethod\.(\w+)|\.(Get|Post|Put|Delete|Patch)\w*Async\b");
        var queryStart = path.IndexOf('?') < 0 ? path.Length : path.IndexOf('?');
        var result = method.ReturnType is INamedTypeSymbol { Name: "Task", TypeArguments.Length: 1 } task ? task.TypeArguments[0] : null;

        return new RestMethod
        {
            Name = method.Name,
            Path = path,
            Verb = verb.Success ? (verb.Groups[1].Value + verb.Groups[2].Value).ToUpperInvariant() : "GET",
            // A parameter used in the path before "?" goes in the path, after it in the query;
            // any other is the body.
            Parameters = method.Parameters.Select(p => new RestParameter
            {
                Name = p.Name,
                ClrName = p.Name,
                ClrType = p.Type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat),
                Type = Regex.Match(path, $@"\{{[^}}]*\b{p.Name}\b") is { Success: true } hole ? (hole.Index < queryStart ? RestParameterType.Path : RestParameterType.Query) : RestParameterType.Body
            }).ToList(),
            Responses = result == null ? new List<RestResponse>() : new List<RestResponse> { new RestResponse { StatusCode = 200, Schema = ToSchema(result, schemas) } }
        };
    }

    /// <summary>
    /// Arrays and generic collections give a collection reference to their item type.
    /// </summary>
    private static ISchemaReference ToSchema(ITypeSymbol type, IDictionary<string, RestSchema> schemas)
    {
        var items = type is IArrayTypeSymbol array ? array.ElementType
            : type is INamedTypeSymbol { TypeArguments.Length: 1 } named && named.AllInterfaces.Append(named).Any(i => i.OriginalDefinition.SpecialType == SpecialType.System_Collections_Generic_IEnumerable_T) ? named.TypeArguments[0] : null;

        return items != null ? new RestSchemaCollectionReference { Items = new RestSchemaReference { Ref = ToRef(items, schemas) } } : new RestSchemaReference { Ref = ToRef(type, schemas) };
    }

    /// <summary>
    /// A class of the app is named in full and described in schemas, with the JSON names of its
    /// public properties; any other type is named as C# writes it, such as int or DateTime.
    /// </summary>
    private static string ToRef(ITypeSymbol type, IDictionary<string, RestSchema> schemas)
    {
        if (type.TypeKind != TypeKind.Class || !type.Locations.Any(l => l.IsInSource))
        {
            return type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
        }

        var name = type.ToString();

        if (!schemas.ContainsKey(name))
        {
            schemas[name] = new RestSchema { ClrName = type.Name };
            schemas[name].Properties = type.GetMembers().OfType<IPropertySymbol>().Where(p => p.DeclaredAccessibility == Accessibility.Public).Select(p => new RestSchemaProperty
            {
                Name = p.GetAttributes().FirstOrDefault(a => a.AttributeClass?.Name == "JsonPropertyNameAttribute")?.ConstructorArguments[0].Value as string ?? p.Name,
                ClrName = p.Name,
                Schema = ToSchema(p.Type, schemas)
            }).ToList();
        }

        return name;
    }
}
