/*
 * Runs a dotnet publish, or a build with DeployOnBuild, of the solution's runnable project as a
 * child process. DeployAsync clears the shared output buffer and starts the process. It attaches
 * the two handlers that copy each console line into that buffer and the logger, and tells all
 * SignalR clients when the deploy starts, finishes or fails to start. It then reads the launch URL
 * from the publish profile XML. Stop and Dispose kill and release whichever process the shared
 * field holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;

namespace Radzen.Server;

/// <summary>
/// Outcome of one deploy: the combined console text, the exit code (-1 when the process field is
/// null at the end), and the launch URL, which is null if the profile has no
/// SiteUrlToLaunchAfterPublish element.
/// </summary>
public class DeployResult
{
  public string Output { get; set; }
  public string Url { get; set; }
  public int ExitCode { get; set; }
}

public class DeployService : IDisposable
{
  private readonly IHubContext<ProjectHub> callback;
  private readonly ILogger logger;
  private readonly SolutionContext context;
  private Process process = null;
  private readonly StringBuilder output = new();

  public DeployService(IHubContext<ProjectHub> callback, ILogger logger, SolutionContext context)
  {
    this.callback = callback;
    this.logger = logger;
    this.context = context;
  }

  public async Task<DeployResult> DeployAsync(string profilePath, string type)
  {
    try
    {
      // Drops the text and process left from an earlier deploy, so the result describes only this
      // run.
      output.Clear();
      process?.Dispose();
      process = null;

      var project = context.GetRunnableProject();

      if (project != null)
      {
        // Only the exact value "Azure" takes the build path, and any other type runs publish. Both
        // pass the profile's file name without its extension, so "C:\p\Prod.pubxml" becomes
        // PublishProfile="Prod".
        if (type == "Azure")
        {
          process = ProcessRunner.RunIn("dotnet", Path.GetDirectoryName(project.FilePath), "build", $"-c Release -p:DeployOnBuild=true -p:PublishProfile=\"{Path.GetFileNameWithoutExtension(profilePath)}\"");
        }
        else
        {
          process = ProcessRunner.RunIn("dotnet", Path.GetDirectoryName(project.FilePath), "publish", $"-c Release -p:PublishProfile=\"{Path.GetFileNameWithoutExtension(profilePath)}\"");    
        }

        process.EnableRaisingEvents = true;
        process.OutputDataReceived += OnOutputDataReceived;
        process.ErrorDataReceived += OnErrorDataReceived;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await callback.Clients.All.SendAsync("didStartDeploy");

        process.WaitForExit();

        await callback.Clients.All.SendAsync("didFinishDeploy");
      }
      else
      {
        await callback.Clients.All.SendAsync("didFailDeployStart", "Cannot determine start project.");
      }
    }
    catch (Exception ex)
    {
      await callback.Clients.All.SendAsync("didFailDeployStart", $"{ex}");
    }

    // This runs after the catch as well, so a missing or malformed profile file throws out of the
    // method rather than being sent to clients.
    using var stream = File.OpenText(profilePath);

    var xml = XDocument.Parse(await stream.ReadToEndAsync());

    var url = xml.Descendants("SiteUrlToLaunchAfterPublish").FirstOrDefault()?.Value;

    return new DeployResult() { Output = output.ToString(), ExitCode = process?.ExitCode ?? -1, Url = url };
  }

  private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
  {
    // Errors and standard output go into the same buffer, in the order they arrive; the two
    // events are raised on separate threads.
    lock (output) output.AppendLine(e.Data);
    logger.Output(e.Data);
  }

  private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
  {
    lock (output) output.AppendLine(e.Data);
    logger.Output(e.Data);
  }

  public void Stop()
  {
    if (process != null)
    {
        try
        {
            process.KillTree();
            process.Dispose();
            process = null;
        }
        catch (Exception)
        {
        }
    }
  }

  public void Dispose()
  {
    if (process != null)
    {
        process.KillTree();
        process.Dispose();
        process = null;
    }
  }
}
