/*
 * Tests building, running, stopping and deploying a copy of the sample, and reading its connection
 * strings. The copy has a free port and connection strings of its own; other copies are switched
 * to the Razor SDK. Build and deploy progress arrives as /projectHub messages, so Heard records
 * every message and the tests poll it by name with a timeout. Deploy profiles come from the folder
 * and Azure deploy templates, generated once through a shared task. Running processes are checked
 * through /proc.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class BuildTests(ServerFixture server)
{
    /// <summary>
    /// Written into the copy's Urls, so the started app listens here and didStartBuild can be
    /// compared against it.
    /// </summary>
    private static readonly int Port = ServerFixture.FreePort();

    /// <summary>
    /// A copy of the sample with a port of its own and connection strings.
    /// The app tells its URL even though the server it inherits its environment from logs only
    /// warnings.
    /// </summary>
    private static readonly string Sample = Prepare(ServerFixture.CopySample());

    /// <summary>
    /// Holds the single generation run; every test that calls GenerateAsync awaits the same task.
    /// </summary>
    private static Task generated;

    private static string Project => Path.Combine(Sample, "SampleApp.csproj");

    private static string Profile(string name) => Path.Combine(Sample, "Properties", "PublishProfiles", name + ".pubxml");

    private static string Prepare(string sample)
    {
        // Crm appears in both files with different values, so the connection-string test can see
        // the Development file win.
        Edit(Path.Combine(sample, "appsettings.json"), json => { json["Urls"] = $"http://127.0.0.1:{Port}"; json["Logging"]["LogLevel"]["Microsoft.Hosting.Lifetime"] = "Information"; json["ConnectionStrings"] = new JsonObject { ["Shop"] = "Data Source=shop.db", ["Crm"] = "Server=prod" }; });
        Edit(Path.Combine(sample, "appsettings.Development.json"), json => json["ConnectionStrings"] = new JsonObject { ["Crm"] = "Server=dev" });

        return sample;
    }

    /// <summary>
    /// Generates FolderProfile.pubxml and AzureProfile.pubxml from the folder and Azure deploy templates once.
    /// </summary>
    private Task GenerateAsync() => generated ??= Task.Run(async () =>
    {
        // skipBuild leaves building to the tests. The templates are looked up in the Templates
        // folder next to the server's own assembly.
        await server.PostJsonAsync("/generate", new { source = Path.Combine(Path.GetDirectoryName(ServerFixture.ServerDll()), "Templates", "FolderDeploy"), dest = Sample, skipBuild = true, parameters = new { name = "FolderProfile" } });
        await server.PostJsonAsync("/generate", new { source = Path.Combine(Path.GetDirectoryName(ServerFixture.ServerDll()), "Templates", "AzureDeploy"), dest = Sample, skipBuild = true, parameters = new { publishUrl = "https://sample.scm.azurewebsites.net/", userName = "$sample", siteUrlToLaunchAfterPublish = "https://sample.azurewebsites.net" } });
    });

    [Fact]
    public async Task StartBuildRunsTheAppUntilStopBuildEndsItsTree()
    {
        await server.OpenOnceAsync(Project);
        await using var heard = await Heard.ListenAsync(server);

        try
        {
            // A start project that does not exist is reported as a didFailBuildStart message over
            // the hub, not in the HTTP answer.
            await server.PostTextAsync("/startBuild", new { startProjects = new[] { Project + ".missing" } });
            Assert.Equal("Cannot determine start project.", (await heard.WaitAsync("didFailBuildStart"))[0]);

            // No start projects leaves the choice to the server. The build may take minutes, hence
            // the 240-second wait.
            await server.PostTextAsync("/startBuild", new { launchBrowser = false, startProjects = Array.Empty<string>() });
            var started = await heard.WaitAsync("didStartBuild", 240);

            // didStartBuild carries the process id first and the app's URL second.
            Assert.Equal($"http://127.0.0.1:{Port}", started[1]);
            Assert.Equal("SampleApp", Process.GetProcessById(int.Parse(started[0])).ProcessName);
            Assert.Contains("<title>Home</title>", await new HttpClient().GetStringAsync(started[1]));
            // A process whose working folder lies in the copy shows the app is running from it.
            Assert.NotEmpty(ProcessesIn(Sample));

            await server.PostTextAsync("/stopBuild", new { });
            await heard.WaitAsync("didStopBuild");

            // Stopping must end the whole tree, so this polls until no process is left in the
            // copy, for up to about ten seconds.
            Assert.True(await EventuallyAsync(() => !ProcessesIn(Sample).Any()));
        }
        finally
        {
            // Stops again even after a failed assertion, so no app keeps its port for later tests.
            await server.PostAsync("/stopBuild", new { });
        }
    }

    [Fact]
    public async Task AnExplicitStartProjectIsTheOneStartedAndReported()
    {
        // A fresh copy, so changing the SDK does not affect the shared Sample.
        var project = Path.Combine(Prepare(ServerFixture.CopySample()), "SampleApp.csproj");

        // On the Razor SDK the app is no default start project; the IDE names it.
        File.WriteAllText(project, File.ReadAllText(project).Replace("Sdk.Web", "Sdk.Razor").Replace("</PropertyGroup>", "<OutputType>Exe</OutputType></PropertyGroup><ItemGroup><FrameworkReference Include=\"Microsoft.AspNetCore.App\" /><Using Include=\"Microsoft.AspNetCore.Builder\" /><Using Include=\"Microsoft.Extensions.DependencyInjection\" /></ItemGroup>"));
        await server.OpenAsync(project);
        await using var heard = await Heard.ListenAsync(server);

        try
        {
            await server.PostTextAsync("/startBuild", new { launchBrowser = false, startProjects = new[] { project } });

            // The started process is the project named in startProjects.
            Assert.Equal("SampleApp", Process.GetProcessById(int.Parse((await heard.WaitAsync("didStartBuild", 240))[0])).ProcessName);
        }
        finally
        {
            await server.PostAsync("/stopBuild", new { });
        }
    }

    [Fact]
    public async Task DeployPublishesToTheFolderOfTheProfile()
    {
        await GenerateAsync();
        await server.OpenOnceAsync(Project);
        await using var heard = await Heard.ListenAsync(server);

        // The HTTP answer carries the exit code and output; the hub also reports the deploy
        // starting and finishing.
        var result = await server.PostJsonAsync("/deploy", new { fileName = Profile("FolderProfile"), type = "Folder" });

        Assert.Equal(0, (int)result["exitCode"]);
        // The publish folder of the folder profile is bin/publish under the project.
        Assert.Contains($"SampleApp -> {Path.Combine(Sample, "bin", "publish")}/", (string)result["output"]);
        Assert.True(File.Exists(Path.Combine(Sample, "bin", "publish", "SampleApp.dll")));
        await heard.WaitAsync("didStartDeploy");
        await heard.WaitAsync("didFinishDeploy");
    }

    [Fact]
    public async Task AzureDeployBuildsWithDeployOnBuildAndReportsItsFailure()
    {
        await GenerateAsync();
        await server.OpenOnceAsync(Project);

        var result = await server.PostJsonAsync("/deploy", new { fileName = Profile("AzureProfile"), type = "Azure" });

        // Publishing fails here. The output naming PubTmp and ZipDeploy.targets shows a build with
        // deploy-on-build ran. The url is the profile's site URL.
        Assert.NotEqual(0, (int)result["exitCode"]);
        Assert.Contains("PubTmp", (string)result["output"]);
        Assert.Contains("ZipDeploy.targets", (string)result["output"]);
        Assert.Equal("https://sample.azurewebsites.net", (string)result["url"]);
    }

    [Fact]
    public async Task ConnectionStringsAreOverlaidByTheDevelopmentSettings()
    {
        // The Development file overlays the base one. Shop stays, Crm takes the dev value, and
        // there are two strings in total.
        var strings = await server.PostJsonAsync("/connectionStrings", new { fileName = Project });

        Assert.Equal(2, strings.AsObject().Count);
        Assert.Equal("Data Source=shop.db", (string)strings["Shop"]);
        Assert.Equal("Server=dev", (string)strings["Crm"]);
    }

    [Fact]
    public async Task DeploymentProfilesTellTheTypeOfTheTemplateThatWroteThem()
    {
        await GenerateAsync();
        // A hand-written profile using the FileSystem publish method is reported as Folder, the
        // same as the folder template's output.
        File.WriteAllText(Profile("Staging"), "<Project><PropertyGroup><WebPublishMethod>FileSystem</WebPublishMethod><PublishUrl>bin/staging/</PublishUrl><SiteUrlToLaunchAfterPublish>http://127.0.0.1/staging</SiteUrlToLaunchAfterPublish></PropertyGroup></Project>");

        // Sorting by name fixes the indexes used below: 0 is AzureProfile, 1 is FolderProfile, 2
        // is Staging.
        var profiles = (await server.PostJsonAsync("deploymentProfiles", new { fileName = Project })).AsArray().OrderBy(profile => (string)profile["name"]).ToList();

        Assert.Equal(new[] { "AzureProfile", "FolderProfile", "Staging" }, profiles.Select(profile => (string)profile["name"]));
        Assert.Equal(Profile("FolderProfile"), (string)profiles[1]["fileName"]);
        Assert.Equal("Folder", (string)profiles[1]["type"]);
        Assert.Equal("Azure", (string)profiles[0]["type"]);
        Assert.Equal("Folder", (string)profiles[2]["type"]);
    }

    [Fact]
    public async Task MauiStartRunsTheEmulatorUntilStopBuild()
    {
        var sample = ServerFixture.CopySample();
        var project = Path.Combine(sample, "SampleApp.csproj");
        // The file the test reads for the emulator's process id once the build has started.
        var emulator = Path.Combine(Path.GetTempPath(), "android-stub-emulator.pid");

        // A MAUI Blazor project as the server tells one (Razor SDK and UseMaui); no MAUI workload is installed here.
        File.WriteAllText(project, File.ReadAllText(project).Replace("Sdk.Web", "Sdk.Razor").Replace("</PropertyGroup>", "<OutputType>Exe</OutputType><UseMaui>false</UseMaui></PropertyGroup><ItemGroup><FrameworkReference Include=\"Microsoft.AspNetCore.App\" /><Using Include=\"Microsoft.AspNetCore.Builder\" /><Using Include=\"Microsoft.Extensions.DependencyInjection\" /></ItemGroup>"));
        await server.OpenAsync(project);
        await using var heard = await Heard.ListenAsync(server);

        try
        {
            // Without an SDK path the build fails to start, with a message about the Android SDK
            // location.
            await server.PostTextAsync("/startBuild", new { framework = "net10.0-android" });
            Assert.Contains("Android SDK location is not specified.", (await heard.WaitAsync("didFailBuildStart", 240))[0]);

            await server.PostTextAsync("/startBuild", new { framework = "net10.0-android", androidSdkPath = Path.Combine(ServerFixture.Root, "stubs", "android-sdk") });
            var pid = File.ReadAllText(emulator).Trim();

            // An entry in /proc for the id means the emulator process is alive.
            Assert.True(Directory.Exists($"/proc/{pid}"));
            // The build is still expected to log NETSDK1147, since no MAUI workload is installed;
            // the match filters on the log text.
            await heard.WaitAsync("didLogMessage", args => args[1].Contains("NETSDK1147"));

            await server.PostTextAsync("/stopBuild", new { });
            await heard.WaitAsync("didStopBuild");

            // After stopping, the emulator process must be gone as well.
            Assert.True(await EventuallyAsync(() => !Directory.Exists($"/proc/{pid}")));
        }
        finally
        {
            await server.PostAsync("/stopBuild", new { });
        }
    }

    [Fact]
    public async Task StopEndsTheServer()
    {
        // A server of its own, so stopping it leaves the shared fixture running.
        var other = new ServerFixture();
        await other.InitializeAsync();

        try
        {
            await other.PostTextAsync("/stop", new { });

            // Polls until a request faults, meaning nothing answers on that server any more.
            Assert.True(await EventuallyAsync(() => other.PostAsync("/dir", new { path = ServerFixture.Root }).ContinueWith(answer => answer.IsFaulted).Result));
        }
        finally
        {
            await other.DisposeAsync();
        }
    }

    private static void Edit(string file, Action<JsonNode> edit)
    {
        // Parses the whole file, applies the change, and writes the result back as compact JSON.
        var json = JsonNode.Parse(File.ReadAllText(file));
        edit(json);
        File.WriteAllText(file, json.ToJsonString());
    }

    /// <summary>
    /// The processes whose working folder is in the folder.
    /// </summary>
    private static IEnumerable<string> ProcessesIn(string folder) => Directory.GetDirectories("/proc").Where(process =>
    {
        try
        {
            // Only numeric /proc entries are processes. The cwd link gives the working folder, and
            // a missing target compares as false.
            return Path.GetFileName(process).All(char.IsDigit) && new DirectoryInfo(Path.Combine(process, "cwd")).LinkTarget?.StartsWith(folder) == true;
        }
        catch (IOException)
        {
            // A process that ended or cannot be read during the scan is skipped.
            return false;
        }
    }).ToList();

    private static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart (about ten seconds), then answers with a final
        // check.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        return condition();
    }

    /// <summary>
    /// The build and deploy messages of /projectHub, each with its arguments as text.
    /// </summary>
    private sealed class Heard : IAsyncDisposable
    {
        /// <summary>
        /// The number of arguments each message carries. A handler needs one parameter type per
        /// argument, so each is registered as object.
        /// </summary>
        private static readonly Dictionary<string, int> Arity = new() { ["didStartBuild"] = 2, ["didFailBuildStart"] = 1, ["didStopBuild"] = 0, ["didFailBuildStop"] = 1, ["didStartDeploy"] = 0, ["didFinishDeploy"] = 0, ["didLogMessage"] = 2 };
        private readonly ConcurrentQueue<(string Name, string[] Args)> messages = new();
        private HubConnection hub;

        public static async Task<Heard> ListenAsync(ServerFixture server)
        {
            var heard = new Heard { hub = await server.ConnectAsync("/projectHub") };

            foreach (var (name, arity) in Arity)
            {
                heard.hub.On(name, Enumerable.Repeat(typeof(object), arity).ToArray(), args =>
                {
                    // Arguments are kept as text, and null stays null.
                    heard.messages.Enqueue((name, args.Select(arg => arg?.ToString()).ToArray()));
                    return Task.CompletedTask;
                });
            }

            return heard;
        }

        public async Task<string[]> WaitAsync(string name, Func<string[], bool> match, int seconds = 60)
        {
            // Polls every 100 ms. Messages are never removed, so a wait also finds one heard
            // before it began, including from an earlier wait.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
            {
                var found = messages.FirstOrDefault(message => message.Name == name && match(message.Args));

                // The default tuple has a null Name, which means no message matched.
                if (found.Name != null)
                {
                    return found.Args;
                }
            }

            // Lists what was heard, leaving out log messages, to show why the wait failed.
            throw new TimeoutException($"No {name}; heard {string.Join("; ", messages.Where(message => message.Name != "didLogMessage").Select(message => $"{message.Name}({string.Join(", ", message.Args)})"))}");
        }

        public Task<string[]> WaitAsync(string name, int seconds = 60) => WaitAsync(name, _ => true, seconds);

        public ValueTask DisposeAsync() => hub.DisposeAsync();
    }
}
