/*
 * Runs a solution's start project under the dotnet CLI and broadcasts its lifecycle to every hub
 * client. Ordinary projects run under dotnet watch. MAUI projects first get a blocking build and
 * then a build-and-run, and an Android emulator is booted before that when the framework targets
 * Android. Output from launched processes is logged. The first "Now listening on" line triggers
 * didStartBuild with the URL and the matched app process id. Launched processes collect in one
 * list, which Stop and Dispose stop and clear.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;

namespace Radzen.Server;

public class BuildService : IDisposable
{
    private readonly IHubContext<ProjectHub> callback;
    private readonly ILogger logger;
    private readonly SolutionContext context;
    /// <summary>
    /// Ensures that only the first listening line of a run is reported.
    /// </summary>
    private bool started;
    /// <summary>
    /// Read by the output handler to identify the app's own process among all running processes.
    /// </summary>
    private Microsoft.CodeAnalysis.Project startProject;
    /// <summary>
    /// An emulator is added before the app process, so KillAll stops the emulator first.
    /// </summary>
    private readonly List<RunningProcess> processes = new();
  
    public BuildService(IHubContext<ProjectHub> callback, ILogger logger, SolutionContext context)
    {
        this.callback = callback;
        this.logger = logger;
        this.context = context;
    }

    public async Task Start(bool launchBrowser, string framework, IEnumerable<string> startProjects, string androidSdkRoot)
    {
        try
        {
            var project = context.GetRunnableProject();
            // Explicit start projects are matched by file path. If none match, project becomes
            // null and the start fails with "Cannot determine start project."
            if((startProjects?.Any() ?? false))
            {
                project = (from p in context.Solution.Projects where startProjects.Contains(p.FilePath) select p).FirstOrDefault();
            }
            
            // Reset before launching, so the first "Now listening on" line of this run reports the
            // start of this project.
            started = false;
            startProject = project;

            if (project != null)
            {
                await RunProject(launchBrowser, framework, project, androidSdkRoot);

                // Reached only when RunProject did not throw.
                context.IsBuildRunning = true;
            } 
            else
            {
                await callback.Clients.All.SendAsync("didFailBuildStart", $"Cannot determine start project.");
            }
        }
        catch (Exception ex)
        {
            // Detaches output handlers from processes already tracked, but does not kill them.
            ReleaseOutputs();

            await callback.Clients.All.SendAsync("didFailBuildStart", ex.ToString());
        }
    }

    private async Task RunProject(bool launchBrowser, string framework, Microsoft.CodeAnalysis.Project project, string androidSdkRoot)
    {
        var projectDirectory = Path.GetDirectoryName(project.FilePath);

        Process process;

        if (SolutionContext.IsMauiProject(project))
        {
            await BuildMauiProject(framework, projectDirectory);

            // Matches target frameworks whose moniker contains "android", such as
            // "net8.0-android".
            if (framework?.Contains("android") ?? false)
            {
                if (string.IsNullOrEmpty(androidSdkRoot))
                {
                    throw new Exception("Android SDK location is not specified.");
                }

                var virtualDevices = ProcessRunner.Exec(Path.Join(androidSdkRoot, "emulator", "emulator"), "-list-avds");
                // The first listed virtual device is used. Empty output leaves an empty name,
                // which throws below.
                var virtualDeviceName = virtualDevices.Split(Environment.NewLine).FirstOrDefault();
                if (string.IsNullOrEmpty(virtualDeviceName))
                {
                    throw new Exception("No Android Virtual Device found. Please create one.");
                }

                var emulatorProcess = ProcessRunner.Run(Path.Join(androidSdkRoot, "emulator", "emulator"), "-avd", virtualDeviceName);

                // No handlers are attached to the emulator, so its output is read but not logged.
                emulatorProcess.BeginErrorReadLine();
                emulatorProcess.BeginOutputReadLine();

                // Blocks until adb sees a device, so the app is not deployed before the emulator
                // is up.
                ProcessRunner.Exec(Path.Join(androidSdkRoot, "platform-tools", "adb"), "wait-for-device");

                processes.Add(new AndroidEmulatorProcess { Process = emulatorProcess, AndroidSdkRoot = androidSdkRoot });
            }

           process = RunMauiProject(framework, projectDirectory);
        } 
        else
        {
            process = RunProject(launchBrowser, projectDirectory);
        }

        CaptureOutput(process);

        processes.Add(new RunningProcess { Process = process });
    }

    private static Process RunProject(bool launchBrowser, string projectDirectory)
    {
        Dictionary<string, string> additionalEnvironmentVariables = new();

        // Without this variable, dotnet watch opens a browser on launch.
        if (!launchBrowser)
        {
            additionalEnvironmentVariables.Add("DOTNET_WATCH_SUPPRESS_LAUNCH_BROWSER", "1");
        }

        // Makes dotnet watch restart the app on edits it cannot hot-reload, instead of stopping to
        // prompt.
        additionalEnvironmentVariables.Add("DOTNET_WATCH_RESTART_ON_RUDE_EDIT", "1");

        return ProcessRunner.RunIn("dotnet", projectDirectory, additionalEnvironmentVariables, "watch", "run", "radzen");
    }

    private static Process RunMauiProject(string framework, string projectDirectory)
    {
        // The Run target builds and then launches the app for the chosen framework.
        return ProcessRunner.RunIn("dotnet", projectDirectory, "build", "-t:Run", "-f", framework, "-p:WindowsPackageType=None");
    }

    private async Task BuildMauiProject(string framework, string projectDirectory)
    {
        var process = ProcessRunner.RunIn("dotnet", projectDirectory, "build", "-f", framework, "-p:WindowsPackageType=None");

        CaptureOutput(process);

        // The build must finish before the Run target starts. Its handlers are detached
        // afterwards, since this process is not tracked in the list.
        await process.WaitForExitAsync();

        ReleaseOutput(process);
    }

    private void CaptureOutput(Process process)
    {
        // Handlers must be attached before the asynchronous reads begin, so that early lines are
        // not missed.
        process.EnableRaisingEvents = true;
        process.OutputDataReceived += OnOutputDataReceived;
        process.ErrorDataReceived += OnErrorDataReceived;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private void ReleaseOutputs()
    {
        foreach (var process in processes)
        {
            ReleaseOutput(process.Process);
        }

    }

    private void ReleaseOutput(Process process)
    {
        if (process != null)
        {
            process.OutputDataReceived -= OnOutputDataReceived;
            process.ErrorDataReceived -= OnErrorDataReceived;
        }
    }

    void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        logger.Output(e.Data);
    }
    
    void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (e.Data != null && !started && Regex.IsMatch(e.Data, @"\bNow listening on:\s+(https?://\S+)"))
        {
            var url = Regex.Match(e.Data, @"\bNow listening on:\s+(https?://\S+)").Groups[1].Value;

            started = true;

            var project = startProject;

            // Finds the running app's own process: by process name on Windows, elsewhere by
            // comparing main module paths. A process that cannot be inspected does not match.
            var process = Process.GetProcesses().FirstOrDefault(p =>
            {
                try
                {
                    return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? p.ProcessName == project.AssemblyName : p.MainModule != null && project.OutputFilePath.StartsWith(p.MainModule.FileName, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            });

            // Sent without awaiting. The process id is null when no running process matched.
            _ = callback.Clients.All.SendAsync("didStartBuild", process?.Id, url);
        }

        // Every line is logged, including the final null that marks the end of the stream.
        logger.Output(e.Data);
    }

    public bool IsRunning => processes.Count > 0;

    public void Stop()
    {
        // Cleared even when nothing is running.
        context.IsBuildRunning = false;

        if (processes.Count > 0)
        {
            try
            {
                ReleaseOutputs();
                // If one Stop throws, the list is not cleared, and clients get didFailBuildStop
                // instead of didStopBuild.
                KillAll();

                _ = callback.Clients.All.SendAsync("didStopBuild");
            }
            catch (Exception ex)
            {
                _ = callback.Clients.All.SendAsync("didFailBuildStop", ex.ToString());
            }
        }
    }

    private void KillAll()
    {
        foreach (var process in processes)
        {
            process.Stop();
        }

        // Cleared only after each process has been stopped, so IsRunning turns false only on full
        // success.
        processes.Clear();
    }

    public void Dispose()
    {
        // Kills without detaching handlers or notifying clients.
        if (processes.Count > 0)
        {
            KillAll();
        }
    }
}
