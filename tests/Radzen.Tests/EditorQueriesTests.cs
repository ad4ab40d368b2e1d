/*
 * Checks the queries that answer names for types, expressions and files of the sample's
 * OrdersPage. They return short type names, inferred types, symbols filtered by type, services
 * that return collections, properties, methods and overrides, member text spans, and variable name
 * candidates. Requests post a file path, sometimes with unsaved source, and read back JSON arrays
 * or plain text. Two tests open a project before asking: one opens the sample again, the other a
 * changed copy. The last test expects a file outside any project to give a server error while
 * later queries still answer.
 */
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class EditorQueriesTests(ServerFixture server)
{
    /// <summary>
    /// The page's markup path. Its code-behind is the same path plus ".cs".
    /// </summary>
    private async Task<string> PageAsync() => Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor");

    /// <summary>
    /// The name field of each item, in the order the route gives.
    /// </summary>
    private static IEnumerable<string> Names(JsonNode items) => items.AsArray().Select(item => (string)item["name"]);

    [Fact]
    public async Task MinimizeAndInferGiveShortTypeNames()
    {
        var code = await PageAsync() + ".cs";

        // Opened again: a query right after /openProject waits for the project's build.
        await server.OpenAsync(Path.Combine(server.Sample, "SampleApp.csproj"), async () => Assert.Equal("Order", await server.PostTextAsync("minimize", new { fileName = code, type = "SampleApp.Models.Order" })));
        // Each part of a generic type is shortened too.
        Assert.Equal("List<Order>", await server.PostTextAsync("minimize", new { fileName = code, type = "System.Collections.Generic.List<SampleApp.Models.Order>" }));
        // A type that resolves nowhere comes back unchanged.
        Assert.Equal("Foo.Bar", await server.PostTextAsync("minimize", new { fileName = code, type = "Foo.Bar" }));
        // infer answers the type of an expression, with short names.
        Assert.Equal("Task<List<Order>>", await server.PostTextAsync("infer", new { fileName = code, value = "OrderService.GetOrdersAsync()" }));
        // TItem taken from Orders is expected to come out as the element type Order.
        Assert.Equal("Order", await server.PostTextAsync("inferGeneric", new { fileName = code, value = "Orders", name = "TItem" }));
    }

    [Fact]
    public async Task SymbolsComeFromTheUnsavedSource()
    {
        var page = await PageAsync();
        // Draft exists only in the posted text, so finding it shows that symbols reads the unsaved
        // source.
        var code = File.ReadAllText(page + ".cs").Replace("public string Message", "public string Draft { get; set; }\n    public string Message");
        // The foreach adds a loop variable order that exists only in this text.
        var razor = File.ReadAllText(page) + "\n@foreach (var order in Orders)\n{\n    <p>@order.Customer</p>\n}\n";

        var symbols = await server.PostJsonAsync("symbols", new { fileName = page + ".cs", filter = "string", source = code });
        var unknown = await server.PostJsonAsync("symbols", new { fileName = page + ".cs", filter = "NoSuchType", source = code });
        // offset is a character index into the posted razor text. Adding 2 lands inside the token
        // order of order.Customer, where the loop variable is in scope.
        var scoped = await server.PostJsonAsync("symbols", new { fileName = page, token = "order", offset = razor.IndexOf("order.Customer") + 2, source = razor });

        // The string-typed members of the page, expected in this order.
        Assert.Equal(new[] { "Draft", "Message", "Title" }, Names(symbols));
        Assert.Equal("string", (string)symbols[0]["type"]);
        // The scoped query answers the members of the loop variable's type.
        Assert.Equal(new[] { "Customer", "Id", "Total" }, Names(scoped));
        // A filter type that resolves nowhere filters nothing.
        Assert.Contains("Draft", Names(unknown));
    }

    [Fact]
    public async Task CollectionSymbolsFindTheRegisteredService()
    {
        // A copy whose service also returns Task<int?>: a one-argument generic type that is no
        // collection, in an app without the Radzen assembly.
        var sample = ServerFixture.CopySample();
        var service = Path.Combine(sample, "Services", "OrderService.cs");
        // CountAsync is inserted before GetOrdersAsync in the copy's service.
        File.WriteAllText(service, File.ReadAllText(service).Replace("    public Task<List<Order>>", "    public Task<int?> CountAsync() => Task.FromResult<int?>(2);\n\n    public Task<List<Order>>"));
        await server.OpenAsync(Path.Combine(sample, "SampleApp.csproj"));

        // The answer is keyed by each service's full type name.
        var symbols = await server.PostJsonAsync("collectionSymbols", new { fileName = Path.Combine(sample, "Components", "Pages", "OrdersPage.razor") });

        // Single means CountAsync, returning Task<int?>, must not be listed.
        var method = symbols["SampleApp.Services.OrderService"].AsArray().Single();
        Assert.Equal("GetOrdersAsync", (string)method["name"]);
        Assert.Equal("collection", (string)method["serviceType"]);
    }

    [Fact]
    public async Task PropertiesOfATypeAndOfAnExpression()
    {
        var page = await PageAsync();

        // A short type name is resolved in the context of the given file.
        Assert.Equal(new[] { "Customer", "Id", "Total" }, Names(await server.PostJsonAsync("/properties", new { fileName = page + ".cs", type = "Order" })));
        // An expression with a leading @ answers the properties of its item type, here Order for
        // the list Orders.
        Assert.Equal(new[] { "Customer", "Id", "Total" }, Names(await server.PostJsonAsync("/expression", new { fileName = page + ".cs", expression = "@Orders" })));
        // symbolsOf needs only a full type name, no file.
        Assert.Equal(new[] { "GetOrdersAsync" }, Names(await server.PostJsonAsync("symbolsOf", new { type = "SampleApp.Services.OrderService" })));
    }

    [Fact]
    public async Task MethodsOfThePageComeFromBothFiles()
    {
        var page = await PageAsync();

        // The markup file and its code-behind must give the same answer.
        foreach (var fileName in new[] { page, page + ".cs" })
        {
            var methods = (await server.PostJsonAsync("methods", new { fileName })).AsArray();

            Assert.Equal(new[] { "OnInitializedAsync()", "Load()", "Clear()" }, Names(methods));
            // Each method carries the file that declares it: the first two are in the .cs file,
            // and Clear is in the .razor file.
            Assert.Equal(new[] { page + ".cs", page + ".cs", page }, methods.Select(method => (string)method["fileName"]));
        }

        // overrides lists what the page may still override.
        var overrides = Names(await server.PostJsonAsync("overrides", new { fileName = page }));
        Assert.Contains("OnAfterRender(bool firstRender)", overrides);
        // OnInitializedAsync is expected to be absent because the page already overrides it.
        Assert.DoesNotContain("OnInitializedAsync()", overrides);
    }

    [Fact]
    public async Task MembersOfTheRazorPageCutTheirTextOutOfEachFile()
    {
        var page = await PageAsync();

        var members = (await server.PostJsonAsync("members", new { fileName = page })).AsArray();
        var strings = (await server.PostJsonAsync("members", new { fileName = page + ".cs", filter = "string" })).AsArray();
        var unknown = (await server.PostJsonAsync("members", new { fileName = page, filter = "NoSuchType" })).AsArray();

        // Clear's span starts at its modifier and ends at its closing brace.
        Assert.StartsWith("private void Clear()", Text(members, "Clear"));
        Assert.EndsWith("Message = \"Cleared\";\n    }", Text(members, "Clear"));
        Assert.Equal("public string Title { get; set; } = \"Orders\";", Text(members, "Title"));
        // With the string filter, only Title and Message are properties.
        Assert.Equal(new[] { "Title", "Message" }, strings.Where(member => (string)member["kind"] == "property").Select(member => (string)member["name"]));
        // A filter type that resolves nowhere filters nothing.
        Assert.Equal(Names(members), Names(unknown));
    }

    private static string Text(JsonArray members, string name)
    {
        // Single requires the name to occur exactly once among the members.
        var member = members.Single(member => (string)member["name"] == name);

        // offset and length are applied to the file on disk that the member names, which may be
        // either the .razor or the .cs file.
        return File.ReadAllText((string)member["fileName"]).Substring((int)member["offset"], (int)member["length"]);
    }

    [Fact]
    public async Task CandidatesOfACollectionMethodArePlural()
    {
        // The candidates come from the method name together with its return type
        // Task<List<Order>>.
        var candidates = await server.PostJsonAsync("/candidates", new { fileName = await PageAsync(), name = "GetOrdersAsync", type = "Task<List<Order>>" });

        // Expected in this order: a plural of the element type, the camel-cased method name, and
        // that name plus Result.
        Assert.Equal(new[] { "orders", "getOrdersAsync", "getOrdersAsyncResult" }, candidates.AsArray().Select(name => (string)name));
    }

    [Fact]
    public async Task AFileOfNoProjectIsAnErrorAndTheServerGoesOn()
    {
        var page = await PageAsync();

        // A path in the temp folder belongs to no open project.
        var response = await server.PostAsync("methods", new { fileName = Path.Combine(Path.GetTempPath(), "Elsewhere.razor") });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The next query on the sample must still answer.
        Assert.Equal("OrderService", await server.PostTextAsync("minimize", new { fileName = page, type = "SampleApp.Services.OrderService" }));
    }
}
