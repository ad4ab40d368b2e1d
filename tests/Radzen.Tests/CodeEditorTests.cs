/*
 * Exercises the editor routes on the sample's OrdersPage files. These cover completion and its
 * resolve step, quick info, signature help, code actions and diagnostics. They also check how
 * positions in a .razor file map to and from its generated C#. Each request sends 1-based line and
 * column numbers, mostly into source edited in memory so the file on disk stays as it is. The two
 * diagnostics tests instead store edited text with /updateFile and post the original back in a
 * finally block, because later tests in the same collection expect the saved page.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Radzen.Tests;

/// <summary>
/// The code editor's routes on the sample's OrdersPage (.razor and .razor.cs).
/// </summary>
[Collection("Server")]
public class CodeEditorTests(ServerFixture server)
{
    /// <summary>
    /// Awaits SampleAsync for the sample folder and returns full paths of the page's markup file
    /// and its code-behind.
    /// </summary>
    private async Task<(string razor, string code)> PageAsync()
    {
        var pages = Path.Combine(await server.SampleAsync(), "Components", "Pages");

        return (Path.Combine(pages, "OrdersPage.razor"), Path.Combine(pages, "OrdersPage.razor.cs"));
    }

    // The file's text with a line added after line 20 ("await Load();"), so the new line is 21.
    private static string WithLine(string file, string line)
    {
        var lines = File.ReadAllLines(file).ToList();
        // Inserting at index 20 places the new line after 20 existing ones. Joining with "\n"
        // replaces the file's own line endings, which ReadAllLines strips.
        lines.Insert(20, line);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A range on a single line, with the field names the routes read. Columns are 1-based, and the
    /// end column is just past the last character.
    /// </summary>
    private static object Range(int line, int start, int end) => new { startLineNumber = line, startColumn = start, endLineNumber = line, endColumn = end };

    private static IEnumerable<string> Labels(JsonNode items) => items.AsArray().Select(item => (string)item["label"]);

    /// <summary>
    /// Sends the given source, not the saved file. character is the typed trigger, "." unless
    /// given, and null when completion is asked for without one.
    /// </summary>
    private async Task<JsonNode> CompleteAsync(string file, string source, int line, int column, string character = ".") =>
        await server.PostJsonAsync("/complete", new { uri = file, source, line, column, character, trigger = 1 });

    [Fact]
    public async Task CompleteListsMembersAfterDotInCSharp()
    {
        var (_, code) = await PageAsync();

        Assert.Contains("Count", Labels(await CompleteAsync(code, WithLine(code, "        Orders."), 21, 16)));
    }

    [Fact]
    public async Task CompleteInRazorMapsIntoTheGeneratedCode()
    {
        var (razor, _) = await PageAsync();
        var source = File.ReadAllText(razor).Replace("<h1>@Title</h1>", "<h1>@Title.</h1>");

        Assert.Contains("Length", Labels(await CompleteAsync(razor, source, 3, 12)));
    }

    [Fact]
    public async Task ResolveAddsDocumentation()
    {
        var (_, code) = await PageAsync();
        // The item is passed on whole, so it keeps whatever data /resolve needs to find it again.
        var count = (await CompleteAsync(code, WithLine(code, "        Orders."), 21, 16)).AsArray().First(item => (string)item["label"] == "Count");

        var resolved = await server.PostJsonAsync("/resolve", new { item = count });

        // Documentation begins with the member's signature in a csharp code block.
        Assert.StartsWith("```csharp\nint List<Order>.Count { get; }\n```", (string)resolved["documentation"]);
    }

    [Fact]
    public async Task QuickInfoDescribesAMethodCall()
    {
        var (_, code) = await PageAsync();

        var info = await server.PostJsonAsync("/quickInfo", new { fileName = code, source = File.ReadAllText(code), line = 20, column = 16 });

        Assert.Equal("```csharp\n(awaitable) Task OrdersPage.Load()\n```", (string)info["markdown"]);
    }

    [Fact]
    public async Task SignatureHelpGivesTheParametersOfTheCall()
    {
        var (_, code) = await PageAsync();

        // "        Math.Round(1.5, " is 24 characters long, so column 25 is just after the comma
        // and space.
        var help = await server.PostJsonAsync("/signature", new { fileName = code, source = WithLine(code, "        Math.Round(1.5, "), line = 21, column = 25 });

        // activeSignature indexes the overload the route picked among Round's overloads.
        var active = help["signatures"][(int)help["activeSignature"]];
        Assert.Equal("double Math.Round(double value, int digits)", (string)active["label"]);
        Assert.Equal(["double value", "int digits"], active["parameters"].AsArray().Select(p => (string)p["label"]));
        // Index 1 marks digits, the second parameter, as the one being typed.
        Assert.Equal(1, (int)help["activeParameter"]);
    }

    [Fact]
    public async Task ActionsOfferTheMissingUsing()
    {
        var (_, code) = await PageAsync();

        var titles = await server.PostJsonAsync("/actions", new { fileName = code, source = WithLine(code, "        var sb = new StringBuilder();"), range = Range(21, 22, 35) });

        // The route answers the action titles as plain strings.
        Assert.Contains("using System.Text;", titles.AsArray().Select(t => (string)t));
    }

    [Fact]
    public async Task ActionAddsTheUsing()
    {
        var (_, code) = await PageAsync();
        var source = WithLine(code, "        var sb = new StringBuilder();");

        // The action is named by its title, as /actions lists it.
        var edits = await server.PostJsonAsync("/action", new { fileName = code, source, range = Range(21, 22, 35), action = "using System.Text;" });

        var edit = Assert.Single(edits.AsArray());
        var lines = source.Split('\n').ToList();
        // The edit range is 1-based. It is turned into 0-based indexes and applied on its start
        // line only.
        var (line, start, end) = ((int)edit["range"]["startLineNumber"] - 1, (int)edit["range"]["startColumn"] - 1, (int)edit["range"]["endColumn"] - 1);
        lines[line] = lines[line][..start] + (string)edit["text"] + lines[line][end..];
        // The new using must come before the file's first existing using.
        Assert.StartsWith("using System.Text;\nusing Microsoft.AspNetCore.Components;", string.Join("\n", lines));
    }

    [Fact]
    public async Task DiagnosticsReportAMisspeltMemberOnItsLine()
    {
        var (_, code) = await PageAsync();
        var source = File.ReadAllText(code);

        try
        {
            // Count is misspelt in the text the server holds for the file.
            await server.PostAsync("/updateFile", new { fileName = code, source = source.Replace("if (Orders.Count > 0)", "if (Orders.Cnt > 0)") });

            // The misspelling must be the only diagnostic.
            var diagnostic = Assert.Single((await server.PostJsonAsync("/diagnostics", new { fileName = code })).AsArray());

            Assert.Equal(("CS1061", 8, 25, 20), ((string)diagnostic["code"], (int)diagnostic["severity"], (int)diagnostic["startLineNumber"], (int)diagnostic["startColumn"]));
        }
        finally
        {
            // Posts the original text back so later tests see the page as saved.
            await server.PostAsync("/updateFile", new { fileName = code, source });
        }
    }

    [Fact]
    public async Task RazorPositionsMapBetweenTheFileAndItsGeneratedCode()
    {
        var (razor, _) = await PageAsync();
        var source = File.ReadAllText(razor);

        // Line 14 of the @code block is "Orders.Clear();": signature help inside the call, and a
        // misspelt member reported on the .razor line, not the generated one; a misspelt markup
        // expression on line 5 at its .razor columns.
        var help = await server.PostJsonAsync("/signature", new { fileName = razor, source = source.Replace("Orders.Clear();", "Orders.Add("), line = 14, column = 24 });
        // Inside the @code block, the answer is expected to be List<Order>.Add.
        Assert.Equal("void List<Order>.Add(Order item)", (string)help["signatures"][0]["label"]);

        try
        {
            await server.PostAsync("/updateFile", new { fileName = razor, source = source.Replace("Orders.Clear()", "Orders.Clr()") });

            var diagnostic = Assert.Single((await server.PostJsonAsync("/diagnostics", new { fileName = razor })).AsArray());
            // 14 and 20 are the .razor line and the column of Clr, not positions in the generated
            // code.
            Assert.Equal(("CS1061", 14, 20), ((string)diagnostic["code"], (int)diagnostic["startLineNumber"], (int)diagnostic["startColumn"]));

            // Built from the original source again, so Clr is gone and only the markup misspelling
            // remains.
            await server.PostAsync("/updateFile", new { fileName = razor, source = source.Replace("<p>@Message</p>", "<p>@Mesage</p>") });
            var markup = Assert.Single((await server.PostJsonAsync("/diagnostics", new { fileName = razor })).AsArray());
            // "<p>@" takes 4 columns, so Mesage spans columns 5 to 11, with the end just after its
            // sixth letter.
            Assert.Equal(("CS0103", 5, 5, 5, 11), ((string)markup["code"], (int)markup["startLineNumber"], (int)markup["startColumn"], (int)markup["endLineNumber"], (int)markup["endColumn"]));
        }
        finally
        {
            await server.PostAsync("/updateFile", new { fileName = razor, source });
        }
    }

    [Fact]
    public async Task RazorMarkupAnswersFromTheTagHelpers()
    {
        var (razor, _) = await PageAsync();
        var source = File.ReadAllText(razor);

        // Line 7 is <OrderList Orders="@Orders" />: hover on the parameter, then the directives
        // after a top-level "@", component names in a tag name and parameters in a start tag.
        var info = await server.PostJsonAsync("/quickInfo", new { fileName = razor, source, line = 7, column = 13 });
        // "<OrderList " is 11 characters, so column 13 lies inside Orders. Only the first line of
        // the markdown is compared.
        Assert.Equal("**List<SampleApp.Models.Order>** OrderList.**Orders**", ((string)info["markdown"]).Split('\n')[0]);

        Assert.Contains("code", Labels(await CompleteAsync(razor, source.Replace("<p>@Message</p>", "@\n<p>@Message</p>"), 5, 2, "@")));
        Assert.Contains("OrderList", Labels(await CompleteAsync(razor, source.Replace("<OrderList", "<Ord\n<OrderList"), 7, 5, null)));

        // Two spaces after the tag name put column 12 between them, with a space as the typed
        // character.
        var attributes = Labels(await CompleteAsync(razor, source.Replace("<OrderList Orders", "<OrderList  Orders"), 7, 12, " "));
        Assert.Contains("Orders", attributes);
        // Both the component's own parameter and an event attribute must be offered.
        Assert.Contains("@onclick", attributes);
    }

    [Fact]
    public async Task UnknownTargetsAnswerNothing()
    {
        var (_, code) = await PageAsync();
        var source = File.ReadAllText(code);

        // A list no longer cached, a title no action has, a position outside any call.
        var item = new { label = "Count", data = new { cacheId = -1, index = 0 } };
        Assert.Null((await server.PostJsonAsync("/resolve", new { item }))["documentation"]);
        Assert.Empty((await server.PostJsonAsync("/action", new { fileName = code, source, range = Range(20, 9, 22), action = "No such action" })).AsArray());
        // Column 9 is the start of await, outside any argument list.
        Assert.Empty((await server.PostJsonAsync("/signature", new { fileName = code, source, line = 20, column = 9 }))["signatures"].AsArray());
    }
}
