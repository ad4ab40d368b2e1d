/*
 * Loads a project through SolutionFacade and renders its pages and layouts headlessly, reporting
 * each file as OK or FAIL and ending the process with an exit code. AnalyzeAsync loads the
 * project, then walks every .razor file of each project context, one at a time or in parallel, and
 * hands each to AnalyzeFile, which dispatches a crawl of the file's source. All reporting goes
 * through one writer, either a log file named by the output option or the console, with a shared
 * lock while files render in parallel. Exit prints the summary, flushes and closes a log file,
 * then ends the process.
 */
using McMaster.Extensions.CommandLineUtils;

using Microsoft.Extensions.DependencyInjection;

using Radzen.Design;

using System.Text.RegularExpressions;

namespace Radzen.Server
{
    public class ProjectAnalyzer
    {
        private readonly TextWriter writer;
        private readonly string logPath;

        /// <summary>
        /// A relative output path is resolved against the current directory; without the option
        /// logPath stays null and everything goes to the console.
        /// </summary>
        public ProjectAnalyzer(CommandOption output)
        {
            if (output.HasValue())
            {
                logPath = Path.GetFullPath(output.Value(), Environment.CurrentDirectory);

                writer = File.CreateText(logPath);
            }
            else
            {
                writer = Console.Out;
            }
        }

        /// <summary>
        /// The client of a headless render (ProjectServer.Crawl): sends go nowhere.
        /// </summary>
        internal class NullClientProxy : Microsoft.AspNetCore.SignalR.ISingleClientProxy
        {
            public Task SendCoreAsync(string method, object?[] args, CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }

            public Task<T> InvokeCoreAsync<T>(string method, object?[] args, CancellationToken cancellationToken = default)
            {
                return Task.FromResult(default(T));
            }
        }

        private void WriteIndentedLine(string message, int count)
        {
            writer.WriteLine(Template.Indent(message, count));
        }

        private void WriteIndented(string message, int count)
        {
            writer.Write(Template.Indent(message, count));
        }

        /// <summary>
        /// The color is set around the write, so it only shows where the line reaches the console;
        /// a log file receives plain text.
        /// </summary>
        private void WriteSuccessLine(string message, bool outputToConsole = false)
        {
            Console.ForegroundColor = ConsoleColor.Green;

            WriteLine(message, outputToConsole);

            Console.ResetColor();
        }

        /// <summary>
        /// With outputToConsole and a log file the message is written to both; when the writer
        /// already is the console it is written once.
        /// </summary>
        private void WriteLine(string message, bool outputToConsole)
        {
            if (outputToConsole && writer != Console.Out)
            {
                Console.WriteLine(message);
            }

            writer.WriteLine(message);
        }

        private void WriteErrorLine(string message, bool outputToConsole = false)
        {
            Console.ForegroundColor = ConsoleColor.Red;

            WriteLine(message, outputToConsole);

            Console.ResetColor();
        }


        /// <summary>
        /// The log file is flushed and closed before Environment.Exit, because the process ends
        /// here and no later code would run to do it.
        /// </summary>
        private void Exit(int code)
        {
            if (code == 0)
            {
                WriteSuccessLine("Success.", true);
            }
            else
            {
                WriteErrorLine("Finished with errors.", true);
            }

            if (writer != Console.Out)
            {
                Console.WriteLine($"Output saved to {logPath}");

                writer.Flush();
                writer.Close();
            }

            Environment.Exit(code);
        }

        /// <summary>
        /// Static, so writes are serialized across all instances; each file's prefix and result are
        /// written under it as one unit.
        /// </summary>
        private static readonly object writerLock = new object();

        private async Task<bool> AnalyzeFile(ProjectContext projectContext, SolutionFacade solutionFacade, string razorFile, bool parallel, bool all, CancellationToken token)
        {
            // These files are never rendered and count as a success.
            if (Path.GetFileName(razorFile) is "_Imports.razor" or "App.razor" or "Routes.razor")
            {
                return true; // Skip these files
            }

            // Set once the prefix is written before rendering, so a failure before it still names
            // the file.
            var prefixed = false;

            try
            {
                var source = await File.ReadAllTextAsync(razorFile, token);

                // Without all, only files containing @page or @inherits LayoutComponentBase are
                // rendered; any other file returns true with no output.
                if (all || Regex.IsMatch(source, @"(@inherits LayoutComponentBase|@page)"))
                {
                    void writePrefix()
                    {
                        WriteIndented($"Rendering {Path.GetRelativePath(projectContext.ProjectPath, razorFile)} ... ", 2);
                    };

                    // Run one at a time, the prefix appears before rendering to show progress; in
                    // parallel it waits until the result is known so lines from concurrent files
                    // do not interleave.
                    if (!parallel)
                    {
                        writePrefix();
                        prefixed = true;
                    }

                    // Any exception thrown while waiting for or running the crawl lands in the
                    // catch and marks the file as failed.
                    await solutionFacade.DispatchWhenReadyToRender(razorFile, server => server.Crawl(razorFile, source));

                    lock (writerLock)
                    {
                        if (parallel)
                        {
                            writePrefix();
                        }

                        WriteSuccessLine(" OK.");
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                lock (writerLock)
                {
                    void writePrefix()
                    {
                        WriteIndented($"Rendering {Path.GetRelativePath(projectContext.ProjectPath, razorFile)} ... ", 2);
                    };

                    // Sequentially, the prefix may already be written before rendering began.
                    if (!prefixed)
                    {
                        writePrefix();
                    }

                    WriteErrorLine(" FAIL.");
                    // The full exception text follows, indented one level deeper than the file's
                    // line.
                    WriteIndentedLine(e.ToString(), 3);
                }

                return false;
            }
        }

        /// <summary>
        /// With load, the method returns after loading and flushing, without calling Exit, so no
        /// summary is printed and the process is not ended here.
        /// </summary>
        public async Task AnalyzeAsync(string path, IServiceProvider serviceProvider, bool parallel, bool all, bool load)
        {
            var solutionFacade = serviceProvider.GetRequiredService<SolutionFacade>();
            var logger = serviceProvider.GetRequiredService<ILogger>();

            int exitCode = 0;

            WriteLine($"Analyzing {path} ...", true);

            try
            {
                await logger.MeasureAsync("LoadProject", () => solutionFacade.LoadProject(path, flatProject: true));
            }
            catch (Exception e)
            {
                // A load failure writes the exception, and Exit(1) ends the process, so the
                // analysis below never runs without a loaded project.
                writer.WriteLine(e);

                Exit(1);
            }

            if (load)
            {
                writer.Flush();
                return;
            }

            foreach (var projectContext in solutionFacade.Context.GetProjectContexts())
            {
                WriteIndentedLine($"Analyzing {projectContext.Project.FilePath} ...", 1);

                // Sorting by path gives a stable order in the sequential run; in parallel the
                // order of completion decides the output.
                var files = Directory.GetFiles(projectContext.ProjectPath, "*.razor", SearchOption.AllDirectories).OrderBy(f => f);

                if (parallel)
                {
                    await Parallel.ForEachAsync(files, async (razorFile, token) =>
                    {
                        if (!await AnalyzeFile(projectContext, solutionFacade, razorFile, parallel, all, token))
                        {
                            // The flag only ever moves from 0 to 1, so a file that succeeds later
                            // cannot clear an earlier failure, and Interlocked keeps the
                            // concurrent writes well defined.
                            Interlocked.Exchange(ref exitCode, 1);
                        }
                    });
                }
                else
                {
                    foreach (var razorFile in files)
                    {
                        if (!await AnalyzeFile(projectContext, solutionFacade, razorFile, parallel, all, default))
                        {
                            exitCode = 1;
                        }
                    }
                }

                WriteIndentedLine("Done.", 1);
            }

            // Exit code 0 prints "Success.", 1 prints "Finished with errors.", and both end the
            // process.
            Exit(exitCode);
        }
    }
}
