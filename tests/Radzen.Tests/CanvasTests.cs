/*
 * Drives the design canvas end to end through the shared server. A SignalR connection to
 * /componentHub asks to Render a page, and each "renderBatch" message it receives is decoded from
 * base64 into a Batch whose strings and event handler ids the tests search. ShowAsync registers
 * the batch handler before it invokes Render. NextAsync then drops batches until one holds the
 * wanted text. HTTP routes such as /render and /updateFile change what the open canvas shows, and
 * the analyze command is run through ServerFixture.RunAsync over copies of the sample project.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Radzen.Tests;

/// <summary>
/// Tests in the "Server" collection share one ServerFixture, and xUnit runs them one after another.
/// Any source a test stores on the server is still there for the next test unless the test posts
/// the original back.
/// </summary>
[Collection("Server")]
public class CanvasTests(ServerFixture server)
{
    [Fact]
    public async Task RenderShowsThePageInItsLayoutWithMarkers()
    {
        var (hub, batches) = await ShowAsync("Home.razor");
        // Disposing the connection when the test ends closes this canvas. The discard keeps the
        // hub under the await using.
        await using var _ = hub;

        // Waits at most a minute for the first batch whose strings include the greeting. Earlier
        // batches are dropped.
        var batch = await NextAsync(batches, "Hello, world!");

        // Marker comments beginning "<!--Radzen:" are among the batch strings, next to the page's
        // own text.
        Assert.Contains("<!--Radzen:", batch.Text);
        Assert.Contains("counter", batch.Text);
    }

    [Fact]
    public async Task RenderOfUnsavedSourceReachesTheCanvas()
    {
        // A closed canvas and one whose Render failed get no render: the page is made once.
        await (await ShowAsync("Home.razor")).Item1.DisposeAsync();
        // This second connection never gets a canvas. Its Render is made to fail by first storing
        // source that does not compile, a string assigned to an int.
        await using var failed = await server.ConnectAsync("/componentHub");
        await server.PostTextAsync("/updateFile", new { fileName = Page("Home.razor"), source = "@{ int x = \"s\"; }" });
        // Render on this connection throws once the stored text of the file does not compile.
        await Assert.ThrowsAnyAsync<Exception>(() => failed.InvokeAsync("Render", Page("Home.razor")));
        await server.PostTextAsync("/closeFile", new { fileName = Page("Home.razor") });
        // A third connection shows the page after the file is closed.
        var (hub, batches) = await ShowAsync("Home.razor");
        await using var _ = hub;
        // The static counter made goes up once for each page instance, so n is 1 only if neither
        // the disposed canvas nor the failed one built the page. The check on "Hi from test 1"
        // below relies on that.
        var source = "<h1>@($\"Hi from test {n}\")</h1>\n<OrderList />\n<ValidationMessage For=\"@(() => name)\" />\n@code { string name; static int made; int n = ++made; }";
        // A template container fills the members of its item, here an array's elements.
        source += "\n<Radzen.Server.Components.RadzenTemplateContainer TItem=\"Item[]\"><Template>@string.Join(\",\", context.Select(i => $\"{i.Name}:{i.Id}\"))</Template></Radzen.Server.Components.RadzenTemplateContainer>\n@code { public class Item { public string Name { get; set; } public long Id { get; set; } } }";

        // With layout false the posted source is shown without the project's layout, which the
        // rz-empty-layout check below expects.
        await server.PostTextAsync("/render", new { fileName = Page("Home.razor"), source, layout = false });

        var batch = await NextAsync(batches, "Hi from test");

        // Strings is a list of whole values, so "Hi from test 1" must be one complete string of
        // the batch, not a piece of Text.
        Assert.Contains("Hi from test 1", batch.Strings);
        Assert.Contains("rz-empty-layout", batch.Text);
        // OrderList fails here, and the batch is expected to carry an error text for it instead of
        // the whole render failing.
        Assert.Contains("Error rendering OrderList", batch.Text);
        Assert.Contains("validation-message", batch.Text);
        // The item's Name is expected to be Name1 and its Id to start with a nonzero digit, so
        // only the Name is pinned exactly.
        Assert.Matches("Name1:[1-9]", batch.Text);
        Assert.DoesNotContain("counter", batch.Text);
    }

    [Fact]
    public async Task BrokenSourceIsABadRequest()
    {
        // Only the sample needs to be open for /render. No canvas is connected.
        await server.SampleAsync();

        var response = await server.PostAsync("/render", new { fileName = Page("Home.razor"), source = "@{ int x = \"s\"; }", layout = true });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // CS0029 is the C# compiler error for a value that cannot be implicitly converted, here a
        // string to an int. The response body is expected to carry it.
        Assert.Contains("CS0029", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AClickOnTheCounterCountsUp()
    {
        var (hub, batches) = await ShowAsync("Counter.razor");
        await using var _ = hub;
        var batch = await NextAsync(batches, "Current count: ");

        // The counter page's batch must hold exactly one attribute with a nonzero handler id,
        // which Single enforces. The descriptor names that id and the event, and "{}" is the
        // event-args JSON.
        await hub.InvokeAsync("DispatchEvent", new { eventHandlerId = batch.Handlers.Single(), eventName = "click" }, "{}");

        // The click produces a new batch, and the count 1 must appear in it as a string of its
        // own.
        Assert.Contains("1", (await NextAsync(batches, "1")).Strings);
    }

    [Fact]
    public async Task JSCallsGoToTheCanvasAndBack()
    {
        var (hub, batches) = await ShowAsync("Home.razor");
        await using var _ = hub;
        // The BeginInvokeJS handler sets this and the EndInvokeDotNet handler reads it, so the JS
        // call has to arrive first.
        long task = 0;

        // The page asks JS, JS calls back the page's [JSInvokable] method and answers with its result.
        hub.On<long, string, string, int, long>("JS.BeginInvokeJS", (taskId, _, args, _, _) =>
        {
            task = taskId;
            // The first run of digits in the arguments JSON is used as the object id, and Hello is
            // called on that object with call id "1" and no arguments. The call is not awaited
            // inside the handler.
            hub.InvokeAsync("BeginInvokeDotNetFromJS", "1", null, "Hello", long.Parse(Regex.Match(args, @"\d+").Value), "[]");
        });
        // The .NET result arrives as json and is wrapped as [taskId,true,result] to complete the
        // page's pending JS.InvokeAsync.
        hub.On<string, bool, string>("JS.EndInvokeDotNet", (_, _, json) => hub.InvokeAsync("EndInvoke", task, true, $"[{task},true,{json}]"));

        // On its first render the page awaits the JS call, stores the answer and asks to render
        // again.
        var source = "<p>@answer</p>\n@code {\n string answer = \"none\";\n [JSInvokable] public string Hello() => \"hello from .NET\";\n protected override async Task OnAfterRenderAsync(bool first) { if (first) { answer = await JS.InvokeAsync<string>(\"ask\", DotNetObjectReference.Create(this)); StateHasChanged(); } }\n}";

        // The @inject line goes first so that JS is known in the @code block.
        await server.PostTextAsync("/render", new { fileName = Page("Home.razor"), source = "@inject IJSRuntime JS\n" + source, layout = false });

        // The test passes once a batch shows the value that came back through both calls. If the
        // round trip breaks, NextAsync times out after a minute.
        await NextAsync(batches, "hello from .NET");
    }

    [Fact]
    public async Task LayoutsListsTheLayoutsAndCollectAnswers()
    {
        await server.SampleAsync();

        // The route answers a JSON array of layout type names.
        var layouts = await server.PostJsonAsync("/layouts", new { fileName = Page("Home.razor") });

        // The sample has one layout, given by its full type name.
        Assert.Equal(["SampleApp.Components.Layout.MainLayout"], layouts.AsArray().Select(layout => (string)layout));
        // /collect takes an empty object and answers 200.
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync("/collect", new { })).StatusCode);
    }

    [Fact]
    public async Task StaticFilesComeFromTheProject()
    {
        // The sample's own wwwroot/app.css is read from disk so it can be compared with what the
        // server sends.
        var css = File.ReadAllText(Path.Combine(await server.SampleAsync(), "wwwroot", "app.css"));

        Assert.Equal(css, await server.Http.GetStringAsync("/app.css"));

        // A missing stylesheet is answered as any other missing file.
        var missing = await server.Http.GetAsync("/missing.styles.css");
        Assert.Equal(await (await server.Http.GetAsync("/missing.css")).Content.ReadAsStringAsync(), await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnalyzeRendersPagesAndLayouts()
    {
        // A report path in the temp folder with a unique name, so repeated runs never write to the
        // same file.
        var report = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        // In parallel the pages share the page engine's Infer and the metadata cache.
        var (exitCode, output) = await ServerFixture.RunAsync("analyze", Path.Combine(ServerFixture.CopySample(), "SampleApp.csproj"), "--output", report, "--parallel");

        Assert.Equal(0, exitCode);
        Assert.Contains("Success.", output);
        Assert.Equal(4, Regex.Matches(File.ReadAllText(report), @"\.razor \.\.\.  OK\.").Count);
        Assert.Contains("Rendering Components/Layout/MainLayout.razor ...  OK.", File.ReadAllText(report));
        Assert.Contains("Rendering Components/Pages/OrdersPage.razor ...  OK.", File.ReadAllText(report));
    }

    [Fact]
    public async Task AnalyzeFailsOnAPageThatThrows()
    {
        // A fresh copy, so the files written below never reach the shared sample.
        var sample = ServerFixture.CopySample();
        // Boom throws while rendering. That must fail the run without stopping the other files.
        File.WriteAllText(Path.Combine(sample, "Components", "Pages", "Boom.razor"), "@page \"/boom\"\n@{ throw new InvalidOperationException(\"boom\"); }");
        // Internal members of a class and a bind with get and set render as well.
        File.WriteAllText(Path.Combine(sample, "Services", "Greeter.cs"), "namespace SampleApp.Services;\npublic class Greeter { internal static string Hello() => \"hello\"; internal class Nested { public static string Hi() => \"hi\"; } }");
        // Bind.razor calls Greeter and its nested class, and binds InputText through separate :get
        // and :set.
        File.WriteAllText(Path.Combine(sample, "Components", "Pages", "Bind.razor"), "@page \"/bind\"\n<p>@Greeter.Hello() @Greeter.Nested.Hi()</p>\n<InputText @bind-Value:get=\"text\" @bind-Value:set=\"Set\" />\n@code { string text = \"t\"; void Set(string value) => text = value; }");

        // --all also renders files that are not pages, such as OrderList.
        var (exitCode, output) = await ServerFixture.RunAsync("analyze", Path.Combine(sample, "SampleApp.csproj"), "--all");

        // One throwing page makes the exit code 1, while the output still lists the files that
        // passed.
        Assert.Equal(1, exitCode);
        Assert.Contains("Rendering Components/Pages/Boom.razor ...  FAIL.", output);
        Assert.Contains("boom", output);
        Assert.Contains("Rendering Components/Pages/Home.razor ...  OK.", output);
        Assert.Contains("Rendering Components/Pages/Bind.razor ...  OK.", output);
        // Only the presence of the OrderList line is checked, not its outcome.
        Assert.Contains("Rendering Components/OrderList.razor", output);
    }

    [Fact]
    public async Task RadzenComponentsRenderWithoutTheirActions()
    {
        // The copy is opened as its own project and connected by hand, because ShowAsync opens the
        // shared sample instead.
        var sample = ServerFixture.CopySample();
        var page = Path.Combine(sample, "Components", "Pages", "Box.razor");
        // RadzenBox sits in the RadzenApp namespace and prints whether each Action parameter
        // arrived null.
        File.WriteAllText(Path.Combine(sample, "Components", "RadzenBox.razor"), "@namespace RadzenApp\n<p>@($\"box {First is null} {Second is null}\")</p>\n@code { [Parameter] public Action First { get; set; } [Parameter] public Action Second { get; set; } }");
        // The page passes a lambda to both parameters.
        File.WriteAllText(page, "@page \"/box\"\n<RadzenApp.RadzenBox First=\"@(() => { })\" Second=\"@(() => { })\" />");
        await server.OpenAsync(Path.Combine(sample, "SampleApp.csproj"));
        await using var hub = await server.ConnectAsync("/componentHub");
        var batches = Channel.CreateUnbounded<string>();
        hub.On<int, string>("renderBatch", (_, batch) => batches.Writer.TryWrite(batch));

        // Render takes the page's full path, just as Page builds it for the shared sample.
        await hub.InvokeAsync("Render", page);

        // "box True True" means both actions reach the component as null even though the page set
        // them.
        Assert.Contains("box True True", (await NextAsync(batches, "box ")).Strings);
    }

    /// <summary>
    /// Valid only after SampleAsync has set server.Sample, which ShowAsync and the tests call
    /// first.
    /// </summary>
    private string Page(string name) => Path.Combine(server.Sample, "Components", "Pages", name);

    /// <summary>
    /// Opens the shared sample, connects a new canvas and starts rendering the page. The caller
    /// owns and disposes the returned connection.
    /// </summary>
    private async Task<(HubConnection, Channel<string>)> ShowAsync(string page)
    {
        await server.SampleAsync();

        var hub = await server.ConnectAsync("/componentHub");
        var batches = Channel.CreateUnbounded<string>();

        // Registered before Render so the first batch cannot be missed. The unbounded channel
        // keeps every batch, each a base64 string that follows a batch id.
        hub.On<int, string>("renderBatch", (_, batch) => batches.Writer.TryWrite(batch));

        await hub.InvokeAsync("Render", Page(page));

        return (hub, batches);
    }

    /// <summary>
    /// The next render batch whose strings hold the text.
    /// </summary>
    private static async Task<Batch> NextAsync(Channel<string> batches, string text)
    {
        // The single minute covers the whole wait, not each batch. When it runs out, ReadAsync
        // throws and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));

        while (true)
        {
            // Every batch is decoded and parsed whole, even one that is then skipped.
            var batch = new Batch(Convert.FromBase64String(await batches.Reader.ReadAsync(timeout.Token)));

            if (batch.Strings.Any(value => value.Contains(text)))
            {
                return batch;
            }
        }
    }

    /// <summary>
    /// A Blazor render batch: the offsets of its parts end it; reference frames take 20 bytes, an
    /// attribute frame (type 3) holding its event handler id at byte 12.
    /// </summary>
    private class Batch
    {
        public Batch(byte[] bytes)
        {
            // Reads an int at a byte offset of the batch.
            int At(int position) => BitConverter.ToInt32(bytes, position);
            // The int 16 bytes before the end is the offset of the frame section, and the first
            // int of that section is the frame count.
            var frames = At(bytes.Length - 16);
            var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);

            // Frame i starts 4 + 20 * i bytes into the section, so with the section at 100 the
            // third frame (i = 2) is at 144. Attribute frames whose handler id is 0 have no
            // handler and are skipped.
            Handlers = Enumerable.Range(0, At(frames)).Select(i => frames + 4 + i * 20)
                .Where(frame => At(frame) == 3 && BitConverter.ToUInt64(bytes, frame + 12) != 0)
                .Select(frame => BitConverter.ToUInt64(bytes, frame + 12)).ToList();

            // The last int is where the string offsets begin. Each 4-byte entry, up to the final
            // 20 bytes, points at one string.
            for (var location = At(bytes.Length - 4); location < bytes.Length - 20; location += 4)
            {
                // BinaryReader.ReadString reads a length prefix and then that many UTF-8 bytes
                // from the offset.
                reader.BaseStream.Position = At(location);
                Strings.Add(reader.ReadString());
            }

            // Joined with newlines so a substring check can look across all strings at once.
            Text = string.Join("\n", Strings);
        }

        public List<string> Strings { get; } = [];

        /// <summary>
        /// Handler ids of the attribute frames, in frame order.
        /// </summary>
        public List<ulong> Handlers { get; }

        public string Text { get; }
    }
}
