/*
 * Drives the /legacy endpoint, which takes a command name and its arguments and answers with JSON.
 * The tests cover an unknown command, loading a project, listing methods, inferring expression
 * types, completion after code and rendering markup. Each file-based command names the OrdersPage
 * code-behind of the shared sample with its namespace and class.
 */
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class LegacyTests(ServerFixture server)
{
    [Fact]
    public async Task AnUnknownCommandAnswersAnError()
    {
        // The answer is still a success status: PostJsonAsync asserts that, and the error shows
        // only in the body.
        var answer = await server.PostJsonAsync("/legacy", new { command = "nope" });

        Assert.Equal("Error", (string)answer["event"]);
        Assert.Equal("Unknown request: nope", (string)answer["message"]);
        // Only the presence of a duration is checked, as its value varies between runs.
        Assert.NotNull(answer["diagnostics"]["duration"]);
    }

    [Fact]
    public async Task ProjectThenMethodsAndInfer()
    {
        // SampleAsync opens the shared sample only if it is not the opened project already.
        var sample = await server.SampleAsync();
        var file = Path.Combine(sample, "Components", "Pages", "OrdersPage.razor.cs");

        // These four requests run in order, so the methods and infer requests work against the
        // project the first one loaded.
        var done = await server.PostJsonAsync("/legacy", new { command = "project", arguments = new { projectPath = Path.Combine(sample, "SampleApp.csproj") } });
        var methods = await server.PostJsonAsync("/legacy", new { command = "methods", arguments = new { fileName = file, @namespace = "SampleApp.Components.Pages", @class = "OrdersPage" } });
        // The System.Linq using lets First() resolve. The inferred type comes back fully
        // qualified.
        var type = await server.PostJsonAsync("/legacy", new { command = "infer", arguments = new { fileName = file, @namespace = "SampleApp.Components.Pages", @class = "OrdersPage", usings = new[] { "System.Linq" }, resultType = "", argsType = "", expression = "Orders.First()" } });
        // With argsType given, the expression refers to args as that type. Order.Total is decimal,
        // as ServicesTests also shows.
        var lambda = await server.PostJsonAsync("/legacy", new { command = "infer", arguments = new { fileName = file, @namespace = "SampleApp.Components.Pages", @class = "OrdersPage", resultType = "", argsType = "SampleApp.Models.Order", expression = "args.Total" } });

        Assert.Equal("Done", (string)done["event"]);
        // Method names carry their parameter list, so a parameterless method appears as "Load()".
        Assert.Contains(methods["methods"].AsArray(), method => (string)method["Name"] == "Load()");
        Assert.Equal("SampleApp.Models.Order", (string)type["type"]);
        Assert.Equal("decimal", (string)lambda["type"]);
    }

    [Fact]
    public async Task AutoCompleteListsTheMembersAfterTheCode()
    {
        var file = Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor.cs");

        // The code ends with "Orders.", so completion lists the members of Orders, narrowed by the
        // "Cou" filter.
        var answer = await server.PostJsonAsync("/legacy", new { command = "autocomplete", arguments = new { fileName = file, @namespace = "SampleApp.Components.Pages", @class = "OrdersPage", usings = new[] { "System.Text" }, code = "var builder = new StringBuilder(); Orders.", filter = "Cou" } });

        var labels = answer["items"].AsArray().Select(item => (string)item["Label"]).ToList();

        Assert.Contains("Count", labels);
        // Every label must start with the filter, not just some of them.
        Assert.All(labels, label => Assert.StartsWith("Cou", label));
    }

    [Fact]
    public async Task RenderAnswersTheComponentsHtml()
    {
        // Only called so that a project is open. The render request names no file.
        await server.SampleAsync();

        var answer = await server.PostJsonAsync("/legacy", new { command = "render", arguments = new { code = "<h1>Total @(40 + 2)</h1>" } });

        // The pattern allows any attributes on h1 but demands the evaluated text, with 40 + 2
        // shown as 42.
        Assert.Matches("^<h1[^>]*>Total 42</h1>$", (string)answer["html"]);
    }
}
