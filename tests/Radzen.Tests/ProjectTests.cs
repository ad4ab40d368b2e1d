/*
 * Checks project handling against the shared server: opening and listing a project, how the
 * project is watched, target framework handling, in-memory file buffers, save and delete
 * notifications, related files, routes, toolbox, and the standalone analyzer. Tests that change
 * the project work on their own copy from CopySample. Tests that only read use the shared copy
 * opened by SampleAsync. Hub listeners are attached before the action they observe, so no message
 * is lost.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class ProjectTests(ServerFixture server)
{
    [Fact]
    public async Task OpenProjectListsItAndBuildsIt()
    {
        // The folder's name holds "bin" before the project's own bin folder.
        var copy = ServerFixture.CopySample();
        // Directory.Move renames the copy, so its path holds "bin" as text without being a bin
        // folder.
        var sample = copy + "-robin";
        Directory.Move(copy, sample);
        var project = Path.Combine(sample, "SampleApp.csproj");

        // OpenAsync returns only after the hub reports the build. Single() requires exactly one
        // listed project.
        var listing = (await server.OpenAsync(project)).AsArray().Single();

        Assert.Equal(project, (string)listing["filePath"]);
        Assert.Equal("net10.0", (string)listing["framework"]);
        Assert.Equal("SampleApp", (string)listing["namespace"]);
        Assert.Contains(Path.Combine(sample, "Program.cs"), listing["files"].AsArray().Select(file => (string)file));
        Assert.Contains(Path.Combine(sample, "Components"), listing["directories"].AsArray().Select(file => (string)file));

        // Reopened, the project is watched once; once another project is open, not at all.
        await using var hub = await server.ConnectAsync("/projectHub");
        // Hub callbacks may run on other threads, so the list is only touched under its lock.
        var heard = new List<string>();
        var reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<string[]>("didChangeFiles", paths => { lock (heard) heard.AddRange(paths); });
        hub.On<string[]>("didChangeProject", _ => reloaded.TrySetResult());
        // Reopening the same project must not add a second watch, or once.css would be heard
        // twice.
        var reopened = (await server.OpenAsync(project)).AsArray().Single();
        Assert.DoesNotContain(Path.Combine(sample, "bin"), reopened["directories"].AsArray().Select(file => (string)file));
        // Gives the watcher time to start before the write.
        await Task.Delay(500);
        File.WriteAllText(Path.Combine(sample, "wwwroot", "once.css"), "");
        // Waits for the project reload that the write triggers. The test then relies on
        // didChangeFiles having arrived by the final assertion after the later delays.
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // Opens the shared sample, a different project, after which changes to this copy must no
        // longer be reported.
        await server.SampleAsync();
        await Task.Delay(500);
        File.WriteAllText(Path.Combine(sample, "wwwroot", "closed.css"), "");
        // Leaves time for a stray closed.css event to arrive, so the assertion below would see it.
        await Task.Delay(2000);

        // Exactly one entry: once.css heard once, and closed.css not at all.
        Assert.Equal(new[] { Path.Combine(sample, "wwwroot", "once.css") }, heard);
    }

    [Fact]
    public async Task AFrameworkSetOutsideTheProjectFileOpens()
    {
        var sample = ServerFixture.CopySample();
        var project = Path.Combine(sample, "SampleApp.csproj");
        // Removes the TargetFramework element, so the framework comes only from the
        // Directory.Build.props written next.
        File.WriteAllText(project, File.ReadAllText(project).Replace("<TargetFramework>net10.0</TargetFramework>", ""));
        File.WriteAllText(Path.Combine(sample, "Directory.Build.props"), "<Project><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");

        Assert.Equal(project, (string)(await server.OpenAsync(project)).AsArray().Single()["filePath"]);
    }

    [Fact]
    public async Task ChangeFrameworkKeepsTheDesignTimeSymbol()
    {
        var sample = ServerFixture.CopySample();
        var project = Path.Combine(sample, "SampleApp.csproj");
        // EnableWindowsTargeting lets the windows framework restore and build on any OS.
        File.WriteAllText(project, File.ReadAllText(project).Replace("<TargetFramework>net10.0</TargetFramework>", "<TargetFrameworks>net10.0;net10.0-windows</TargetFrameworks><EnableWindowsTargeting>true</EnableWindowsTargeting>"));
        // Mode.Name exists only when RADZEN is defined.
        File.WriteAllText(Path.Combine(sample, "Models", "Mode.cs"), "namespace SampleApp.Models;\n\npublic static class Mode\n{\n#if RADZEN\n    public const string Name = \"design\";\n#endif\n}\n");

        // Of the two listed frameworks, the opened project reports the windows one.
        Assert.Equal("net10.0-windows", (string)(await server.OpenAsync(project)).AsArray().Single()["framework"]);
        await server.PostTextAsync("/changeFramework", new { fileName = project, framework = "net10.0" });

        // PostTextAsync asserts success. The test relies on the render compiling Mode.Name, so
        // RADZEN must still be defined after the framework change.
        await server.PostTextAsync("/render", new { fileName = Path.Combine(sample, "Components", "Pages", "Home.razor"), source = "<p>@SampleApp.Models.Mode.Name</p>", layout = false });
    }

    [Fact]
    public async Task AnUnsupportedFrameworkIsABadRequest()
    {
        var sample = ServerFixture.CopySample();
        var project = Path.Combine(sample, "SampleApp.csproj");
        // Replaces every occurrence, so no supported framework is left in the project file.
        File.WriteAllText(project, File.ReadAllText(project).Replace("net10.0", "net5.0"));

        // Plain PostAsync, because OpenAsync would assert success. It also clears the fixture's
        // opened project, so the next SampleAsync opens the sample again.
        var response = await server.PostAsync("/openProject", new { fileName = project });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("targets unsupported framework net5.0", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UpdateKeepsTheBufferUntilClose()
    {
        var file = Path.Combine(await server.SampleAsync(), "Components", "Pages", "Home.razor");
        var disk = File.ReadAllText(file);

        // The draft stays in the server's buffer and is not written to disk.
        await server.PostTextAsync("/updateFile", new { fileName = file, source = "<h1>draft</h1>" });

        // cache = true reads the buffer, while the disk check below shows the file is untouched.
        Assert.Equal("<h1>draft</h1>", await server.PostTextAsync("/openFile", new { fileName = file, cache = true }));
        Assert.Equal(disk, File.ReadAllText(file));

        await server.PostTextAsync("/closeFile", new { fileName = file });

        // Closing drops the buffer, so the cached read falls back to the disk text.
        Assert.Equal(disk, await server.PostTextAsync("/openFile", new { fileName = file, cache = true }));
        // A file that is neither buffered nor on disk is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("/openFile", new { fileName = file + ".missing", cache = true })).StatusCode);
    }

    [Fact]
    public async Task SaveWritesTheFileAndTheHubHearsOfIt()
    {
        var file = Path.Combine(await server.SampleAsync(), "wwwroot", "saved.css");
        // Listening starts before the save, so the change message cannot arrive unheard.
        var changes = await ListenAsync("didChangeFiles");

        await server.PostTextAsync("/saveFile", new { fileName = file, source = "h1 { color: red; }" });

        Assert.Equal("h1 { color: red; }", File.ReadAllText(file));
        Assert.Contains(file, await changes.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task DeleteRemovesFilesAndFolders()
    {
        var folder = Path.Combine(await server.SampleAsync(), "wwwroot", "old");
        var file = Path.Combine(folder, "old.txt");
        // The hub listener is in place before anything is created or deleted.
        var deleted = await ListenAsync("didDeleteFilePaths");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, "old");
        // Gives the watcher time to see the new folder and file before the delete.
        await Task.Delay(500);

        await server.PostTextAsync("/delete", new { fileName = file });

        Assert.False(File.Exists(file));
        // The message lists exactly the deleted file.
        Assert.Equal(new[] { file }, await deleted.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        // The same endpoint removes a whole folder.
        await server.PostTextAsync("/delete", new { fileName = folder });

        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task RelatedFilesPairThePageWithItsCodeBehind()
    {
        var page = Path.Combine(await server.SampleAsync(), "Components", "Pages", "OrdersPage.razor");
        // Sample is set by SampleAsync on the line above, so this line must follow it.
        var extras = Path.Combine(server.Sample, "Models", "OrdersPageExtras.cs");

        var related = (await server.PostJsonAsync("/relatedFiles", new { fileName = page })).AsArray().Select(file => (string)file);
        var back = (await server.PostJsonAsync("/relatedFiles", new { fileName = page + ".cs" })).AsArray().Select(file => (string)file);
        var partial = (await server.PostJsonAsync("/relatedFiles", new { fileName = extras })).AsArray().Select(file => (string)file);

        // Order matters: from the page, the code-behind comes first, then the partial class file
        // in Models.
        Assert.Equal(new[] { page + ".cs", extras }, related);
        // From the code-behind, the page comes first, then the same partial file.
        Assert.Equal(new[] { page, extras }, back);
        // From the partial file, the code-behind comes before the page.
        Assert.Equal(new[] { page + ".cs", page }, partial);
    }

    [Fact]
    public async Task RoutesListThePagesOfTheProject()
    {
        var program = Path.Combine(await server.SampleAsync(), "Program.cs");

        var routes = JsonNode.Parse(await server.PostTextAsync("/routes", new { fileName = program })).AsArray();

        // The route and the component's full type name must belong to the same entry.
        Assert.Contains(routes, route => (string)route["route"] == "/orders" && (string)route["type"] == "SampleApp.Components.Pages.OrdersPage");
        Assert.Contains(routes, route => (string)route["route"] == "/counter");
    }

    [Fact]
    public async Task ToolboxHoldsComponentsButNoPage()
    {
        var program = Path.Combine(await server.SampleAsync(), "Program.cs");

        var names = JsonNode.Parse(await server.PostTextAsync("/toolbox", new { fileName = program })).AsArray().Select(item => (string)item["name"]).ToList();

        Assert.Contains("SampleApp.Components.OrderList", names);
        // Pages and layouts are left out. Plain components such as OrderList stay in.
        Assert.DoesNotContain("SampleApp.Components.Pages.OrdersPage", names);
        Assert.DoesNotContain("SampleApp.Components.Layout.MainLayout", names);
    }

    [Fact]
    public async Task AnalyzerLoadOfABrokenProjectEndsWithErrors()
    {
        var sample = ServerFixture.CopySample();
        // Appending an unclosed class leaves Program.cs with a syntax error.
        File.AppendAllText(Path.Combine(sample, "Program.cs"), "class Broken {");

        // Runs the program as a separate process with the analyze command, not through the
        // fixture's running server.
        var (exitCode, output) = await ServerFixture.RunAsync("analyze", Path.Combine(sample, "SampleApp.csproj"), "--load");

        Assert.Equal(1, exitCode);
        Assert.Contains("Analyzing", output);
        // The output joins standard output and standard error, so these texts may come from
        // either.
        Assert.Contains("Finished with errors.", output);
    }

    /// <summary>
    /// Opens its own hub connection and resolves with the paths of the first matching message. The
    /// caller must await it before triggering the action.
    /// </summary>
    private async Task<TaskCompletionSource<string[]>> ListenAsync(string message)
    {
        var hub = await server.ConnectAsync("/projectHub");
        var heard = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        hub.On<string[]>(message, paths => heard.TrySetResult(paths));
        // The connection is disposed once a message arrives. If none arrives, it stays open.
        _ = heard.Task.ContinueWith(_ => hub.DisposeAsync());

        return heard;
    }
}
