/*
 * Posts service descriptions to the server and checks the models it infers: OData CSDL metadata,
 * an OpenAPI 3 JSON document, a Swagger 2 YAML document, sample JSON data and the service classes
 * of an app's code. Each result is flattened into compact strings or serialized JSON, so one
 * assertion covers names, types, order and shape. Documents that do not parse still answer with
 * success and carry their errors in the body.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class ServicesTests(ServerFixture server)
{
    /// <summary>
    /// Two entity types linked both ways by navigation properties, a collection-bound action, and a
    /// function exposed through a function import.
    /// </summary>
    private const string Csdl = """
        <edmx:Edmx Version="4.0" xmlns:edmx="http://docs.oasis-open.org/odata/ns/edmx"><edmx:DataServices><Schema Namespace="NW" xmlns="http://docs.oasis-open.org/odata/ns/edm">
        <EntityType Name="Category"><Key><PropertyRef Name="CategoryID"/></Key><Property Name="CategoryID" Type="Edm.Int32" Nullable="false"/><Property Name="CategoryName" Type="Edm.String"/><NavigationProperty Name="Products" Type="Collection(NW.Product)" Partner="Category"/></EntityType>
        <EntityType Name="Product"><Key><PropertyRef Name="ProductID"/></Key><Property Name="ProductID" Type="Edm.Int32" Nullable="false"/><Property Name="CategoryID" Type="Edm.Int32"/><NavigationProperty Name="Category" Type="NW.Category" Partner="Products"><ReferentialConstraint Property="CategoryID" ReferencedProperty="CategoryID"/></NavigationProperty></EntityType>
        <Action Name="Discontinue" IsBound="true"><Parameter Name="products" Type="Collection(NW.Product)"/><Parameter Name="reason" Type="Edm.String"/></Action>
        <Function Name="TopProducts"><Parameter Name="count" Type="Edm.Int32" Nullable="false"/><ReturnType Type="Collection(NW.Product)"/></Function>
        <EntityContainer Name="C"><EntitySet Name="Categories" EntityType="NW.Category"/><EntitySet Name="Products" EntityType="NW.Product"/><FunctionImport Name="TopProducts" Function="NW.TopProducts"/></EntityContainer>
        </Schema></edmx:DataServices></edmx:Edmx>
        """;

    /// <summary>
    /// Keeps characters such as '&lt;', '&gt;' and '"' unescaped, so serialized output can be
    /// compared with readable expected text like IEnumerable&lt;Product&gt;.
    /// </summary>
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Renders each property as clrName:type with a trailing '*' for key properties, for example
    /// "CategoryID:int*".
    /// </summary>
    private static string Props(JsonNode entity) => string.Join(",", entity["properties"].AsArray().Select(p => $"{p["clrName"]}:{p["type"]}{((bool)p["key"] ? "*" : "")}"));

    [Fact]
    public async Task ODataInfersEntitiesRelationsAndFunctions()
    {
        // The function's return type below is qualified with the opened sample's namespace, then
        // Models, then the posted name.
        await server.SampleAsync();
        var result = await server.PostJsonAsync("/odata", new { name = "Northwind", data = Csdl });
        var entities = result["entities"].AsArray();

        // A collection navigation becomes IEnumerable<Product>. A non-nullable Int32 becomes int.
        Assert.Equal("CategoryID:int*,CategoryName:string,Products:IEnumerable<Product>", Props(entities[0]));
        // CategoryID has no Nullable="false", so it becomes int?.
        Assert.Equal("ProductID:int*,CategoryID:int?,Category:Category", Props(entities[1]));
        Assert.Equal("Products", (string)entities[1]["path"]);
        // The binding parameter, products, is dropped. Only reason is left as a parameter and a
        // path placeholder.
        Assert.Equal("Products/Discontinue(reason={reason}) reason", $"{entities[1]["actions"][0]["path"]} {string.Join(",", entities[1]["actions"][0]["parameters"].AsArray().Select(p => p["name"]))}");
        // The relation is taken from the referential constraint: Product.CategoryID refers to
        // Category.CategoryID.
        Assert.Equal("""[{"clrName":"Category","navigationClrName":"Products","clrType":null,"foreignKeys":["CategoryID"],"principalKeys":["CategoryID"],"tableClrName":"Product","principalTableClrName":"Category"}]""", entities[1]["relations"].ToJsonString(Relaxed));
        Assert.Equal("""[{"name":"TopProducts","path":"TopProducts(count={count})","parameters":[{"name":"count","type":"int","clrName":"count"}],"returnType":"IEnumerable<SampleApp.Models.Northwind.Product>"}]""", result["functions"].ToJsonString(Relaxed));
        // A clean parse leaves errors null.
        Assert.Null(result["errors"]);
    }

    [Fact]
    public async Task OpenApi3JsonDocumentGivesServersSchemasAndPaths()
    {
        var data = """
            {"openapi":"3.0.1","info":{"title":"p","version":"1"},"servers":[{"url":"/api"}],
             "paths":{"/pets":{"get":{"operationId":"listPets","parameters":[{"name":"limit","in":"query","schema":{"type":"integer","default":20}}],
               "responses":{"200":{"description":"ok","content":{"application/json":{"schema":{"type":"array","items":{"$ref":"#/components/schemas/Pet"}}}}}}}}},
             "components":{"schemas":{"Pet":{"type":"object","properties":{"id":{"type":"integer","format":"int64"},"name":{"type":"string"}}}}}}
            """;
        // The relative server "/api" is resolved against the scheme, host and port of
        // specificationUrl.
        var result = await server.PostJsonAsync("/openapi", new { name = "Pets", specificationUrl = "http://127.0.0.1:8080/docs/openapi.json", data });

        Assert.Equal("""[{"url":"http://127.0.0.1:8080/api"}]""", result["servers"].ToJsonString(Relaxed));
        // An int64 integer becomes long.
        Assert.Equal("""{"Pet":{"properties":[{"name":"id","clrName":"Id","type":"long"},{"name":"name","clrName":"Name","type":"string"}]}}""", result["schemas"].ToJsonString(Relaxed));
        // An integer with no format becomes int. The query parameter gets the form style, is not
        // required, and keeps its default as the text "20".
        Assert.Equal("""{"/pets":{"operations":[{"type":"get","operationId":"listPets","parameters":[{"name":"limit","clrName":"limit","type":"int","in":"query","style":"form","required":false,"default":"20"}],"body":null,"responses":{"200":{"description":"ok","types":{"application/json":"IEnumerable<Pet>"}}}}]}}""", result["paths"].ToJsonString(Relaxed));
    }

    [Fact]
    public async Task Swagger2YamlDocumentTakesHostBodyAndPathItemParameters()
    {
        // Swagger 2: basePath instead of servers, a body parameter, and a parameter declared on
        // the path item rather than on the operation.
        var data = """
            swagger: "2.0"
            info: {title: p, version: "1"}
            basePath: /v2
            paths:
              /pets/{petId}:
                parameters: [{name: petId, in: path, required: true, type: string, format: uuid}]
                put:
                  consumes: [application/json]
                  produces: [application/json]
                  parameters: [{name: body, in: body, schema: {$ref: "#/definitions/Pet"}}]
                  responses: {"200": {description: ok, schema: {type: object, additionalProperties: {type: number}}}}
            definitions:
              Pet: {type: object, properties: {born: {type: string, format: date-time}, tags: {type: array, items: {type: string}}}}
            """;
        var result = await server.PostJsonAsync("/openapi", new { name = "Pets", specificationUrl = "http://127.0.0.1:8080/swagger.yaml", data });
        var operation = result["paths"]["/pets/{petId}"]["operations"][0];

        // Swagger 2 has no servers list, so the server is built from the specification URL's host
        // plus basePath.
        Assert.Equal("http://127.0.0.1:8080/v2", (string)result["servers"][0]["url"]);
        Assert.Equal("Born:DateTime,Tags:IEnumerable<string>", string.Join(",", result["schemas"]["Pet"]["properties"].AsArray().Select(p => $"{p["clrName"]}:{p["type"]}")));
        // The path-item parameter petId is applied to the put operation. The uuid format becomes
        // Guid.
        Assert.Equal("put petId path Guid true", $"{operation["type"]} {operation["parameters"][0]["name"]} {operation["parameters"][0]["in"]} {operation["parameters"][0]["type"]} {operation["parameters"][0]["required"]}");
        // The body is keyed by the content type from consumes.
        Assert.Equal("""{"application/json":"Pet"}""", operation["body"].ToJsonString(Relaxed));
        // An object with numeric additionalProperties becomes a dictionary with double values.
        Assert.Equal("IDictionary<string, double>", (string)operation["responses"]["200"]["types"]["application/json"]);
    }

    [Fact]
    public async Task DocumentsThatDoNotParseAnswerTheirErrors()
    {
        // PostJsonAsync asserts success, so each of these failures answers with a success status.
        var odata = await server.PostJsonAsync("/odata", new { name = "N", data = "<foo/>" });
        // Valid JSON that declares neither openapi nor swagger is reported as an empty version.
        var version = await server.PostJsonAsync("/openapi", new { name = "P", data = """{"hello":1}""" });
        // The flow sequence is never closed, so the YAML does not parse and exactly one error
        // comes back.
        var yaml = await server.PostJsonAsync("/openapi", new { name = "P", data = "hello: [1" });

        Assert.Contains("The root element should be Edmx", (string)odata["errors"][0]);
        Assert.Null(odata["entities"]);
        Assert.Contains("version '' is not supported", (string)version["errors"][0]);
        Assert.Single(yaml["errors"].AsArray());
        Assert.Null(yaml["paths"]);
    }

    [Fact]
    public async Task InferSchemasNamesNestedObjectsAndArrays()
    {
        var data = JsonNode.Parse("""[{"id":1,"price":9.5,"published":true,"createdAt":"2024-01-31T10:00:00Z","author":{"name":"a"},"tags":["a"],"comments":[{"id":7,"text":"x"}]}]""");
        var result = await server.PostJsonAsync("/inferSchemas", new { @namespace = "MyApp.Models", name = "Posts", data });
        // Renders each property of the named schema as name/clrName followed by its schema JSON.
        string Schema(string name) => string.Join(",", result["schemas"][name]["properties"].AsArray().Select(p => $"{p["name"]}/{p["clrName"]}:{p["schema"].ToJsonString(Relaxed)}"));

        // The top-level array becomes a list of Post, with the item type named from "Posts" in the
        // singular.
        Assert.Equal("""{"items":{"ref":"MyApp.Models.Post"}}""", result["schema"].ToJsonString(Relaxed));
        // Here 1 becomes int, 9.5 double, true bool, and the date-time string DateTime. Nested
        // objects become new types named from their property, so comments gives Comment.
        Assert.Equal("""id/Id:{"ref":"int"},price/Price:{"ref":"double"},published/Published:{"ref":"bool"},createdAt/CreatedAt:{"ref":"DateTime"},author/Author:{"ref":"MyApp.Models.Author"},tags/Tags:{"items":{"ref":"string"}},comments/Comments:{"items":{"ref":"MyApp.Models.Comment"}}""", Schema("MyApp.Models.Post"));
        Assert.Equal("""name/Name:{"ref":"string"}""", Schema("MyApp.Models.Author"));
        Assert.Equal("""id/Id:{"ref":"int"},text/Text:{"ref":"string"}""", Schema("MyApp.Models.Comment"));

        // An array holding only null, or an empty inner array, gives no item type to infer, so
        // both fall back to object.
        result = await server.PostJsonAsync("/inferSchemas", new { @namespace = "MyApp.Models", name = "Posts", data = JsonNode.Parse("""{"notes":[null],"grid":[[]]}""") });
        Assert.Equal("""notes/Notes:{"items":{"ref":"object"}},grid/Grid:{"items":{"ref":"object"}}""", Schema("MyApp.Models.Post"));
    }

    [Fact]
    public async Task ServicesOfTheAppByKindWithUrlProxyAndAuthorization()
    {
        // Works on its own copy, so the shared sample is left unchanged for other tests.
        var sample = ServerFixture.CopySample();
        // This client uses BaseAddress directly and no proxy path. The test expects it to be
        // listed under /odataServices.
        File.WriteAllText(Path.Combine(sample, "Services", "NorthwindService.cs"), """
            using System.Net.Http.Json;
            using SampleApp.Models;
            namespace SampleApp.Services;
            public class ODataServiceResult<T> { public IEnumerable<T> Value { get; set; } }
            public class NorthwindService
            {
                private readonly HttpClient httpClient;
                public NorthwindService(IHttpClientFactory factory) { httpClient = factory.CreateClient("Northwind"); }
                public async Task<ODataServiceResult<Order>> GetOrders() => await httpClient.GetFromJsonAsync<ODataServiceResult<Order>>(new Uri(httpClient.BaseAddress, "Orders"));
            }
            """);
        // The base URI is built on api/proxy/shop/ under the app's base, so the service is
        // reported with proxy set.
        File.WriteAllText(Path.Combine(sample, "Services", "ShopService.cs"), """
            using System.Net.Http.Json;
            using Microsoft.AspNetCore.Components;
            using SampleApp.Models;
            namespace SampleApp.Services;
            public class ShopService
            {
                private readonly HttpClient httpClient;
                private readonly Uri baseUri;
                public ShopService(IHttpClientFactory factory, NavigationManager navigationManager)
                {
                    httpClient = factory.CreateClient("Shop");
                    baseUri = new Uri(new Uri(navigationManager.BaseUri), "api/proxy/shop/");
                }
                public async Task<IEnumerable<Order>> GetOrders(string customer, int top) => await httpClient.GetFromJsonAsync<IEnumerable<Order>>(new Uri(baseUri, $"orders/{customer}?top={top}"));
                public async Task CreateOrder(Order order) => await httpClient.PostAsJsonAsync(new Uri(baseUri, "orders"), order);
            }
            """);
        // The URLs and the API key authorization are read from this settings file, keyed by the
        // client names used in the services.
        File.WriteAllText(Path.Combine(sample, "appsettings.Development.json"), """
            {"Northwind": {"Url": "http://127.0.0.1:5002/odata/", "Authorization": {"Type": "ApiKey", "Key": "X-Key", "In": "Header", "Value": "k"}},
             "Shop": {"Url": "http://127.0.0.1:5003/"}}
            """);
        var project = Path.Combine(sample, "SampleApp.csproj");
        // OpenAsync records this copy as the opened project, so a later SampleAsync reopens the
        // shared sample.
        await server.OpenAsync(project);

        var odata = await server.PostJsonAsync("/odataServices", new { fileName = project });
        var rest = await server.PostJsonAsync("/restServices", new { fileName = project });

        // In and Type come back as numbers, not names.
        Assert.Equal("""{"key":"X-Key","in":1,"value":"k","type":2}""", odata[0]["authorization"].ToJsonString(Relaxed));
        Assert.Equal("Northwind http://127.0.0.1:5002/odata/ false 1", $"{odata[0]["name"]} {odata[0]["url"]} {odata[0]["proxy"]} {odata.AsArray().Count}");
        Assert.Equal("Shop http://127.0.0.1:5003/ true 1", $"{rest[0]["name"]} {rest[0]["url"]} {rest[0]["proxy"]} {rest.AsArray().Count}");
        // Each method is flattened to name, verb, path, parameters as clrName:clrType:type, and
        // the first response schema. CreateOrder has no response, so its part ends in a bare
        // space.
        Assert.Equal("""GetOrders GET orders/{customer}?top={top} customer:string:0,top:int:1 {"items":{"ref":"SampleApp.Models.Order"}}|CreateOrder POST orders order:Order:2 """,
            string.Join("|", rest[0]["methods"].AsArray().Select(m => $"{m["name"]} {m["verb"]} {m["path"]} {string.Join(",", m["parameters"].AsArray().Select(p => $"{p["clrName"]}:{p["clrType"]}:{p["type"]}"))} {m["responses"].AsArray().FirstOrDefault()?["schema"].ToJsonString(Relaxed)}")));
        // The Order schema comes from the model class in the sample's code.
        Assert.Equal("Id:int,Customer:string,Total:decimal", string.Join(",", rest[0]["schemas"]["SampleApp.Models.Order"]["properties"].AsArray().Select(p => $"{p["name"]}:{p["schema"]["ref"]}")));
        // Neither service is listed as an OpenAPI service.
        Assert.Empty((await server.PostJsonAsync("/openapiServices", new { fileName = project })).AsArray());
    }
}
