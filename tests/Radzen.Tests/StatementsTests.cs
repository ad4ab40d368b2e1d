/*
 * Tests the /statements endpoint, which returns a method as a JSON tree of statements with a kind,
 * an offset and length into the file, and nested blocks. Each test asks for one method of the
 * sample OrdersPage and checks the kinds in order. It then cuts the file text at the reported
 * offsets to prove each position lands on the written statement. The third test sends an edited
 * code-behind through /updateFile, queries two methods, then calls /closeFile before it asserts.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class StatementsTests(ServerFixture server)
{
    /// <summary>
    /// Offset and length are character positions in the file text; a missing field fails the int
    /// cast and an out-of-range span makes Substring throw, so a bad position fails the test either
    /// way.
    /// </summary>
    private static string Cut(string text, JsonNode node) => text.Substring((int)node["offset"], (int)node["length"]);

    /// <summary>
    /// Yields each statement's kind in array order, so a comparison with an expected array checks
    /// both the kinds and their sequence.
    /// </summary>
    private static IEnumerable<string> Kinds(JsonNode statements) => statements.AsArray().Select(statement => (string)statement["kind"]);

    /// <summary>
    /// Every token, argument and Execute (offset, length, text) cuts its text out of the file.
    /// </summary>
    private static void AssertCuts(string text, JsonNode node)
    {
        // Walks every object and array in the tree, so a single call checks positions at any
        // depth.
        if (node is JsonObject item)
        {
            // Only string values are checked, because TryGetValue<string> fails for numbers and
            // booleans. For example, a node with value "Orders", offset 120 and length 6 must
            // satisfy text.Substring(120, 6) == "Orders".
            if (item["value"] is JsonValue value && value.TryGetValue<string>(out var expected))
            {
                Assert.Equal(expected, Cut(text, item));
            }

            // Enumerating a JsonObject yields key/value pairs; a null value matches neither branch
            // and is skipped.
            foreach (var child in item)
            {
                AssertCuts(text, child.Value);
            }
        }
        else if (node is JsonArray items)
        {
            foreach (var child in items)
            {
                AssertCuts(text, child);
            }
        }
    }

    [Fact]
    public async Task ACodeBehindMethodComesBackNestedAsWritten()
    {
        var file = Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor.cs");
        var text = File.ReadAllText(file);

        // The method is selected by its name and parameter list as written, here with an empty
        // list.
        var method = await server.PostJsonAsync("/statements", new { fileName = file, method = "Load()" });
        var statements = method["statements"];
        // statements[1] is the try/catch; its "block" is the try body, whose first statement is
        // the awaited assignment.
        var load = statements[1]["block"]["statements"][0];

        Assert.StartsWith("protected async Task Load()", Cut(text, method));
        Assert.Equal(new[] { "if", "tryCatch", "forEach", "invoke" }, Kinds(statements));
        // Both the then-branch and the else-branch hold only assignments, so Distinct reduces
        // their combined kinds to one entry.
        Assert.Equal(new[] { "assignment" }, Kinds(statements[0]["then"]["statements"]).Concat(Kinds(statements[0]["else"]["statements"])).Distinct());
        // An awaited call whose result is stored in a property comes back as an invoke, not an
        // assignment. It carries the target, the method, async = true, and an assignment naming
        // the property and its declared type.
        Assert.Equal(("invoke", "OrderService", "GetOrdersAsync", true, "Orders", "List<Order>"), ((string)load["kind"], (string)load["target"], (string)load["method"], (bool)load["async"], (string)load["assignment"]["name"], (string)load["assignment"]["type"]));
        // The span covers the whole statement, including the await and the trailing semicolon.
        Assert.Equal("Orders = await OrderService.GetOrdersAsync();", Cut(text, load));
        Assert.Equal(new[] { "assignment" }, Kinds(statements[1]["catches"][0]["statements"]));
        Assert.Equal(new[] { "invoke" }, Kinds(statements[2]["block"]["statements"]));
        Assert.Equal("StateHasChanged();", Cut(text, statements[3]));
        Assert.StartsWith("if (Orders.Count > 0)", Cut(text, statements[0]));
        Assert.StartsWith("foreach (var order in Orders)", Cut(text, statements[2]));
        AssertCuts(text, method);
    }

    [Fact]
    public async Task ARazorCodeBlockMethodHasOffsetsInTheRazorFile()
    {
        // For a .razor file, offsets index into the Razor source itself, so cutting this text must
        // give the C# as written in the markup.
        var file = Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor");
        var text = File.ReadAllText(file);

        var method = await server.PostJsonAsync("/statements", new { fileName = file, method = "Clear()" });
        var statements = method["statements"];

        Assert.Equal(new[] { "if", "assignment" }, Kinds(statements));
        Assert.Equal("Orders.Clear();", Cut(text, statements[0]["then"]["statements"][0]));
        Assert.Equal("Message = \"Cleared\";", Cut(text, statements[1]));
        Assert.StartsWith("private void Clear()", Cut(text, method));
        AssertCuts(text, method);
    }

    [Fact]
    public async Task ServiceCallsAndOtherStatementsComeAsTheirClasses()
    {
        var file = Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor.cs");
        // One statement per entry, in the same order as the kinds expected further down.
        string[] body =
        [
            "var result = await DialogService.OpenAsync<OrderList>(\"Orders\", new Dictionary<string, object> { { \"Orders\", Orders } }, new DialogOptions { Width = \"700px\" });",
            "DialogService.Close(result);",
            "NotificationService.Notify(new NotificationMessage { Summary = \"Saved\" });",
            "NotificationService.Notify(NotificationSeverity.Info, \"Saved\");",
            "NavigationManager.NavigateTo(\"/orders\");",
            "await JSRuntime.InvokeVoidAsync(\"history.back\");",
            "ContextMenuService.Open(args, new List<ContextMenuItem> { new ContextMenuItem { Text = \"Edit\", Value = 1 } }, item => { Message = \"Edit\"; });",
            "TooltipService.Open(element, \"Tip\", new TooltipOptions { Duration = 1000 });",
            "using var scope = new MemoryStream();",
            "var count = Orders.Count;",
            "switch (count) { case 0: Message = \"None\"; break; }",
            "for (var i = 0; i < count; i++) count--;",
            "while (count > 0) count--;",
            "do { count++; } while (count < 0);",
            "using (var stream = new MemoryStream()) { }"
        ];
        // Adds two usings and inserts injected services plus Edit and Reset methods before Load.
        // The match must be the exact indented "    protected async Task Load()" text; if it is
        // not found, Replace changes nothing and Edit never appears. The $$ raw string
        // interpolates only {{...}}, so single braces stay literal. Joining with a newline and
        // eight spaces puts each statement on its own indented line.
        var text = File.ReadAllText(file)
            .Replace("using SampleApp.Models;", "using Microsoft.AspNetCore.Components.Web;\nusing Microsoft.JSInterop;\nusing SampleApp.Models;")
            .Replace("    protected async Task Load()", $$"""
                [Inject] NavigationManager NavigationManager { get; set; }
                [Inject] IJSRuntime JSRuntime { get; set; }
                DialogService DialogService { get; set; }
                NotificationService NotificationService { get; set; }
                ContextMenuService ContextMenuService { get; set; }
                TooltipService TooltipService { get; set; }

                protected async Task Edit(MouseEventArgs args, ElementReference element)
                {
                    {{string.Join("\n        ", body)}}
                }

                protected void Reset() => Message = "";

                protected async Task Load()
            """);

        // The test never writes the file itself; the edited text reaches the server only through
        // /updateFile, and both queries run before /closeFile.
        await server.PostTextAsync("/updateFile", new { fileName = file, source = text });
        var method = await server.PostJsonAsync("/statements", new { fileName = file, method = "Edit(MouseEventArgs args, ElementReference element)" });
        var reset = await server.PostJsonAsync("/statements", new { fileName = file, method = "Reset()" });
        await server.PostTextAsync("/closeFile", new { fileName = file });
        var statements = method["statements"];
        var dialog = statements[0];
        var menu = statements[6];

        // Service calls get their own kinds, but only some shapes match. Notify with a
        // NotificationMessage is notify, while Notify(severity, text) is a plain invoke.
        // "history.back" through JSRuntime is navigateBack, "using var" is execute, and "var
        // count" is declaration.
        Assert.Equal(new[] { "openDialog", "closeDialog", "notify", "invoke", "navigate", "navigateBack", "contextMenu", "tooltip", "execute", "declaration", "switch", "for", "while", "do", "using" }, Kinds(statements));
        // Every top-level span must reproduce its body entry exactly, in order.
        Assert.Equal(body, statements.AsArray().Select(statement => Cut(text, statement)));
        // The dialog page is the generic type argument, and async is set because the call is
        // awaited. The first parameter name keeps its quotes, "\"Orders\"", since it is the
        // literal as written.
        Assert.Equal(("OrderList", true, "result", "\"Orders\"", "Width"), ((string)dialog["page"]["value"], (bool)dialog["async"], (string)dialog["declaration"]["name"], (string)dialog["parameters"]["parameters"][0]["name"]["value"], (string)dialog["options"]["options"][0]["name"]["value"]));
        Assert.Equal("Summary", (string)statements[2]["options"]["options"][0]["name"]["value"]);
        // options[0] is Text and options[1] is Value, whose value comes back as the text "1".
        Assert.Equal("1", (string)menu["items"]["items"][0]["options"][1]["value"]["value"]);
        Assert.Equal(new[] { "assignment" }, Kinds(menu["callback"]["block"]["statements"]));
        // The break after the assignment in case 0 comes back as an execute.
        Assert.Equal(new[] { "assignment", "execute" }, Kinds(statements[10]["cases"][0]["statements"]));
        // The unbraced for body still arrives as a block holding one execute.
        Assert.Equal(new[] { "execute" }, Kinds(statements[11]["block"]["statements"]));
        AssertCuts(text, method);
        // The expression-bodied Reset yields one assignment whose span has no semicolon.
        Assert.Equal(("assignment", "Message = \"\""), ((string)reset["statements"].AsArray().Single()["kind"], Cut(text, reset["statements"][0])));
    }
}
