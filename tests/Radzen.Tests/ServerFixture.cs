using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Radzen.Tests;

/// <summary>
/// Runs the server as the README starts it, on a free loopback port, for every test of the
/// "Server" collection. The tests of that collection run one after another, as the server has one
/// opened solution.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public static readonly string Root = FindRoot();

    private Process process;
    private string openedProject;

    public HttpClient Http { get; private set; }

    public string Url { get; private set; }

    /// <summary>
    /// The copy of tests/SampleApp that SampleAsync opens.
    /// </summary>
    public string Sample { get; private set; }

    public static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);

        while (!File.Exists(Path.Combine(directory.FullName, "Radzen.sln")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }

    public static string ServerDll()
    {
        var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";

        return Path.Combine(Root, "004_RadzenServer", "bin", configuration, "net10.0", "RadzenServer.dll");
    }

    /// <summary>
    /// A fresh copy of tests/SampleApp in a temporary folder.
    /// </summary>
    public static string CopySample()
    {
        var target = Path.Combine(Path.GetTempPath(), "radzen-tests", Guid.NewGuid().ToString("N"), "SampleApp");
        var source = Path.Combine(Root, "tests", "SampleApp");

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);

            if (relative.StartsWith("bin") || relative.StartsWith("obj"))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, relative)));
            File.Copy(file, Path.Combine(target, relative));
        }

        return target;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        return port;
    }

    /// <summary>
    /// Starts the program with the given arguments and answers its exit code and output.
    /// </summary>
    public static async Task<(int exitCode, string output)> RunAsync(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(ServerDll());

        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo);
        var error = process.StandardError.ReadToEndAsync();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        return (process.ExitCode, output + await error);
    }

    public async Task InitializeAsync()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Root };
        startInfo.ArgumentList.Add(ServerDll());
        startInfo.ArgumentList.Add("--urls");
        startInfo.ArgumentList.Add(Url);
        startInfo.Environment["Logging__LogLevel__Default"] = "Warning";

        process = Process.Start(startInfo);
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromMinutes(5) };

        for (var i = 0; i < 300; i++)
        {
            try
            {
                await Http.PostAsJsonAsync("/dir", new { path = Root });
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        throw new InvalidOperationException("The server did not start.");
    }

    public Task DisposeAsync()
    {
        Http?.Dispose();

        if (process != null && !process.HasExited)
        {
            process.Kill(entireProcessTree: true);
        }

        return Task.CompletedTask;
    }

    public Task<HttpResponseMessage> PostAsync(string path, object body)
    {
        // Any open, even a refused one, closes the opened project.
        if (path == "/openProject")
        {
            openedProject = null;
        }

        return Http.PostAsJsonAsync(path, body);
    }

    public async Task<JsonNode> PostJsonAsync(string path, object body)
    {
        var response = await PostAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();

        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");

        return JsonNode.Parse(text);
    }

    public async Task<string> PostTextAsync(string path, object body)
    {
        var response = await PostAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();

        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");

        return text;
    }

    /// <summary>
    /// Opens the project and waits for the hub's message that its build ended, running
    /// whileBuilding (if given) as soon as /openProject answers.
    /// </summary>
    public async Task<JsonNode> OpenAsync(string project, Func<Task> whileBuilding = null)
    {
        await using var hub = await ConnectAsync("/projectHub");
        var built = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        hub.On<string>("didBuildProject", path => built.TrySetResult(path));
        hub.On<object>("didFailToBuildProject", error => built.TrySetException(new InvalidOperationException($"didFailToBuildProject {error}")));

        var result = await PostJsonAsync("/openProject", new { fileName = project });

        await (whileBuilding?.Invoke() ?? Task.CompletedTask);
        await built.Task.WaitAsync(TimeSpan.FromMinutes(3));

        openedProject = project;

        return result;
    }

    /// <summary>
    /// Opens the shared copy of the sample unless it is the opened project already, and answers
    /// its folder.
    /// </summary>
    public async Task<string> SampleAsync()
    {
        Sample ??= CopySample();

        await OpenOnceAsync(Path.Combine(Sample, "SampleApp.csproj"));

        return Sample;
    }

    /// <summary>
    /// Opens the project unless it is the opened one already.
    /// </summary>
    public async Task OpenOnceAsync(string project)
    {
        if (openedProject != project)
        {
            await OpenAsync(project);
        }
    }

    public async Task<HubConnection> ConnectAsync(string path)
    {
        var hub = new HubConnectionBuilder().WithUrl(Url + path).Build();

        await hub.StartAsync();

        return hub;
    }
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
