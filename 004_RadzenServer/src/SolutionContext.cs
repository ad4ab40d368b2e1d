/*
 * Loads a solution or a single .csproj into a Roslyn MSBuild workspace, keeps one target framework
 * per project file, and gives each remaining project a ProjectContext that the caller activates.
 * File-system watchers on each project directory batch changes, tell every SignalR hub client what
 * changed, and feed a debounced build queue that runs at most one rebuild at a time. The trimmed
 * Solution, the Workspace, the per-file framework tables and the context list are shared by
 * opening, rebuilding, reloading and ChangeFramework. Opening must come before watching or
 * building, since both read the context list. It also reports project files, package vendors,
 * component tags and render interactivity to clients.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using Radzen.Design;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Radzen.Server;

public class SolutionContext : IDisposable
{
    public readonly ILogger logger;
    private readonly IHubContext<ProjectHub> callback;
    /// <summary>
    /// Keyed by project file path: the targets offered for that file, filled by the private
    /// OpenAsync. GetProjectFiles reads it with the indexer, so a path that was never opened throws
    /// KeyNotFoundException there.
    /// </summary>
    private readonly IDictionary<string, IEnumerable<string>> frameworkMap = new Dictionary<string, IEnumerable<string>>();
    /// <summary>
    /// Keyed by project file path: the target chosen for that file. OpenAsync fills a key only when
    /// it is absent, so a choice survives every reopen; only ChangeFramework overwrites it.
    /// </summary>
    private readonly IDictionary<string, string> frameworkPerProject = new Dictionary<string, string>();
    /// <summary>
    /// Watchers and their Rx subscriptions, two entries per project context. The list is also the
    /// lock object for starting and stopping watching.
    /// </summary>
    private readonly IList<IDisposable> disposables = new List<IDisposable>();
    /// <summary>
    /// Null until the public OpenAsync runs, so GetProjectContexts, WatchForChanges and
    /// ChangeFramework need an open first.
    /// </summary>
    private IList<ProjectContext> projectContexts;
    /// <summary>
    /// The running and the single queued build task. Both are read and written only under
    /// buildLock.
    /// </summary>
    private Action buildTask;
    private Action pendingBuildTask;
    private readonly object buildLock = new();
    /// <summary>
    /// Replaced on each Build call; cancelling the previous token is what resets the debounce
    /// delay.
    /// </summary>
    private CancellationTokenSource cancelTokenSource;
    /// <summary>
    /// While set, Build drops requests outright rather than deferring them.
    /// </summary>
    private bool paused;

    /// <summary>
    /// A copy trimmed to one project per file path. Roslyn solutions are immutable, so removing
    /// projects here leaves Workspace.CurrentSolution holding every target, which ChangeFramework
    /// relies on.
    /// </summary>
    public Solution Solution { get; set; }
    /// <summary>
    /// Set only by LoadAsync. ReloadProject and ChangeFramework use it, so outside Visual Studio
    /// they need BuildAsync to have run first.
    /// </summary>
    public MSBuildWorkspace Workspace { get; private set; }

    public string Name { get; private set; }
    public bool IsBuildRunning { get; set; }
    public bool RunningInVisualStudio { get; }

    public SolutionContext(ILogger logger, IHubContext<ProjectHub> callback, bool runningInVisualStudio)
    {
        this.logger = logger;
        this.callback = callback;

        RunningInVisualStudio = runningInVisualStudio;
    }

    /// <summary>
    /// Stops the watchers as well as blocking new builds; Resume restarts watching for every
    /// context.
    /// </summary>
    public void Pause()
    {
        paused = true;

        StopWatchingForChanges();
    }

    public void Resume()
    {
        paused = false;
        WatchForChanges();
    }

    /// <summary>
    /// Debounces by 250 ms. For example, three calls 100 ms apart each cancel the previous delay,
    /// so only the third reaches RequestBuild, 250 ms after it was made. A cancelled delay ends as
    /// Canceled, not successfully, which is how its task is dropped.
    /// </summary>
    private void Build(Action task)
    {
        if (!paused)
        {
            cancelTokenSource?.Cancel();

            cancelTokenSource = new CancellationTokenSource();

            Task.Delay(250, cancelTokenSource.Token).ContinueWith((t) =>
            {
                if (t.IsCompletedSuccessfully)
                {
                    RequestBuild(task);
                }
            }, TaskScheduler.Default);

        }
    }

    /// <summary>
    /// At most one build runs, with at most one queued behind it. Further requests made while one
    /// is already queued are dropped rather than replacing it. Every task passed here must end by
    /// calling CompleteBuild, or the queue never drains. Requests and completions come from
    /// different threads, so both take the same lock.
    /// </summary>
    private void RequestBuild(Action task)
    {
        lock (buildLock)
        {
            if (buildTask == null)
            {
                buildTask = task;

                // Runs under the lock. A task that reaches CompleteBuild before its first real
                // await re-enters the lock on the same thread, which works because Monitor locks
                // are re-entrant.
                buildTask.Invoke();
            }
            else
            {
                if (pendingBuildTask == null)
                {
                    pendingBuildTask = task;
                }
            }
        }
    }

    /// <summary>
    /// Hands the slot to the queued task, if any, or frees it so the next RequestBuild runs at
    /// once.
    /// </summary>
    private void CompleteBuild()
    {
        lock (buildLock)
        {
            if (pendingBuildTask != null)
            {
                buildTask = pendingBuildTask;
                pendingBuildTask = null;

                buildTask.Invoke();
            }
            else
            {
                buildTask = null;
            }
        }
    }

    /// <summary>
    /// The chosen target for the context's project file, or null when that file was never opened.
    /// </summary>
    public string GetTargetFramework(ProjectContext context)
    {
        if (frameworkPerProject.TryGetValue(context.Project.FilePath, out var framework))
        {
            return framework;
        }

        return null;
    }

    private async Task OpenAsync(MSBuildWorkspace workspace, string fileName)
    {
        Solution solution;

        // The extension test is case-sensitive, so any other name, ".CSPROJ" included, goes to
        // OpenSolutionAsync.
        if (Path.GetExtension(fileName) == ".csproj")
        {
            await workspace.OpenProjectAsync(fileName);

            solution = workspace.CurrentSolution;
        }
        else
        {
            solution = await workspace.OpenSolutionAsync(fileName);
        }

        // Only failures whose message says "Project file not found" and does not mention "meta"
        // abort the open; any other workspace diagnostic is ignored. Solution then keeps its
        // previous value.
        var errors = workspace.Diagnostics.Where(d => d.Kind == WorkspaceDiagnosticKind.Failure).Where(d => d.Message.Contains("Project file not found") && !d.Message.Contains("meta")).ToList();

        if (errors.Any())
        {
            var messages = string.Join(Environment.NewLine, errors.Select(e => e.Message));

            throw new ApplicationException($"Cannot open {fileName}: {messages}");
        }

        // Every project forms a group here; a single-target project forms a group of one.
        var duplicateProjects = solution.Projects.GroupBy(p => p.FilePath);

        foreach (var group in duplicateProjects)
        {
            // Left as a deferred query for MAUI groups, so each later read of frameworkMap calls
            // GetTargetFramework, and reads the project file, again.
            IEnumerable<string> frameworks = group.Select(GetTargetFramework);

            if (!group.Any(IsMauiProject))
            {
                // Multi-targeted projects load once per framework, sharing a FilePath, so each
                // group holds one entry per target. netstandard targets, and a target that cannot
                // be read (null), are dropped and the rest sort descending as strings, e.g.
                // net9.0, net8.0. MAUI groups keep every target in declared order.
                frameworks = frameworks.Where(f => f != null && !f.StartsWith("netstandard")).OrderByDescending(f => f).ToList();
            }

            frameworkMap[group.Key] = frameworks;

            // A target chosen earlier, by a previous open or ChangeFramework, wins over the
            // default below.
            if (!frameworkPerProject.TryGetValue(group.Key, out var framework))
            {
                // A target containing "windows" is preferred over the sort order. For example,
                // [net9.0, net8.0-windows10.0] picks net8.0-windows10.0; without one, net9.0 is
                // taken.
                framework = frameworks.FirstOrDefault(f => f.Contains("windows")) ?? frameworks.FirstOrDefault();

                frameworkPerProject[group.Key] = framework;
            }

            // The one project per group that stays in Solution; every other target of the same
            // file is removed.
            var project = group.FirstOrDefault(p => GetTargetFramework(p) == framework);

            foreach (var other in group)
            {
                if (other != project)
                {
                    solution = solution.RemoveProject(other.Id);
                }
            }
        }

        // The ids are copied first because solution is replaced inside the loop.
        foreach (var projectId in solution.ProjectIds.ToList())
        {
            var project = solution.GetProject(projectId);

            if (RunningInVisualStudio)
            {
                // Inside Visual Studio only analyzer references whose display name contains
                // "Razor" are kept.
                var analyzers = project.AnalyzerReferences.Where(a => a.Display.Contains("Razor"));

                project = project.WithAnalyzerReferences(analyzers);

                // The rebuilt project belongs to the new solution, so the parse-option change
                // below builds on it and keeps the analyzer change.
                solution = project.Solution;
            }

            if (project.ParseOptions is Microsoft.CodeAnalysis.CSharp.CSharpParseOptions options)
            {
                // Every C# project gets RADZEN defined, so code can test for it with #if, and
                // documentation comments are not parsed.
                var symbols = options.PreprocessorSymbolNames.Append("RADZEN");

                var projectWithSymbols = project.WithParseOptions(options.WithDocumentationMode(DocumentationMode.None).WithPreprocessorSymbols(symbols));

                solution = projectWithSymbols.Solution;
            }
        }

        Solution = solution;
    }

    public async Task OpenAsync(string fileName, bool lifeCycle, Radzen.Design.IDesignTimeContext context, Action<ProjectContext> activate)
    {
        // Watching is not restarted here; the caller must call WatchForChanges or Resume
        // afterwards.
        StopWatchingForChanges();

        if (!RunningInVisualStudio)
        {
            // Outside Visual Studio the workspace only lives for this open and Workspace is left
            // as it was; the later BuildAsync creates the lasting one through LoadAsync.
            using var workspace = MSBuildWorkspace.Create();

            await OpenAsync(workspace, fileName);
        }
        else
        {
            await LoadAsync(fileName);
        }

        Name = Path.GetFileNameWithoutExtension(fileName);

        // Throws NotSupportedException before the context list is replaced, so a failed open
        // leaves the old contexts in place.
        EnsureProjectVersions();

        // One context per project left in Solution, in GetProjects order.
        projectContexts = this.GetProjects().Select(project => new ProjectContext(callback, IsWebProject(project), lifeCycle, this, context, project, logger)).ToList();

        foreach (var p in GetProjectContexts())
        {
            activate(p);
        }
    }

    public IList<ProjectContext> GetProjectContexts()
    {
        return projectContexts;
    }

    /// <summary>
    /// Dependency sets are groups of projects linked by references; larger groups come first and
    /// each group's members follow in the order Roslyn returns them.
    /// </summary>
    private static IEnumerable<Project> GetProjects(Solution solution)
    {
        return solution.GetProjectDependencyGraph().GetDependencySets().OrderByDescending(d => d.Count()).SelectMany(d => d).Select(solution.GetProject).ToList();
    }

    /// <summary>
    /// Builds each project through the CLI one after another, using the project paths of the
    /// Solution loaded before, then BuildAsync reloads.
    /// </summary>
    private async Task RestoreAsync(string framework)
    {
        foreach (var project in this.GetProjects())
        {
            await DotNetCLI.BuildAsync(project.FilePath, framework);
        }
    }

    public async Task BuildAsync(string fileName, bool throwOnBuildError, string framework)
    {
        bool hasErrors = false;

        if (!RunningInVisualStudio)
        {
            try
            {
                // Outside Visual Studio the projects are built with the CLI before the workspace
                // is recreated, so it loads fresh output.
                await logger.MeasureAsync("RestoreAsync", () => RestoreAsync(framework));

                await LoadAsync(fileName);
            }
            catch (ApplicationException ex)
            {
                if (throwOnBuildError)
                {
                    throw;
                }

                logger.Output(ex.Message);

                hasErrors = true;
            }
        }

        if (hasErrors)
        {
            await callback.Clients.All.SendAsync("didFailToBuildProject");
        }

        // With throwOnBuildError the caller awaits a direct build; otherwise the build goes
        // through the debounced queue, which is dropped while paused.
        if (throwOnBuildError)
        {
            await BuildAllProjects(throwOnBuildError);
        }
        else
        {
            // BuildAllWithoutThrowing resumes watching and frees the queue when it ends, success
            // or not.
            Build(() => BuildAllWithoutThrowing().ConfigureAwait(false));
        }
    }

    private async Task LoadAsync(string fileName)
    {
        // Each load creates a new workspace with the global properties from CreateWorkspace and
        // replaces Workspace.
        Workspace = CreateWorkspace();

        await OpenAsync(Workspace, fileName);
    }

    private async Task BuildAllWithoutThrowing()
    {
        try
        {
            await BuildAllProjects(false);
        }
        finally
        {
            // Resume runs before CompleteBuild, so watching is back on before a queued task, which
            // may run on this thread, starts.
            Resume();
            CompleteBuild();
        }
    }

    private async Task BuildAllProjects(bool throwOnBuildError)
    {
        var contexts = GetProjectContexts();

        foreach (var project in this.GetProjects())
        {
            // Contexts are matched by project name, and each gets the Project object from the
            // reloaded Solution before rebuilding. Projects with no context are skipped.
            var context = contexts.FirstOrDefault(c => c.Project.Name == project.Name);

            if (context != null)
            {
                context.Project = project;

                await logger.MeasureAsync("Build " + project.FilePath, () => context.Rebuild(throwOnBuildError));
            }
        }
    }

    private static MSBuildWorkspace CreateWorkspace()
    {
        var properties = new Dictionary<string, string>
        {
            { "DesignTimeBuild", "false" },
            { "WindowsPackageType", "None" },
            { "BuildingInsideVisualStudio", "true" }
        };

        // The entries are applied as global MSBuild properties to every project this workspace
        // loads.
        return MSBuildWorkspace.Create(properties);
    }

    private void StopWatchingForChanges()
    {
        // An open and the end of a build can stop and start watching at the same time.
        lock (disposables)
        {
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }

            disposables.Clear();
        }
    }

    public void WatchForChanges()
    {
        // StopWatchingForChanges takes the same lock again; Monitor locks are re-entrant, so this
        // thread does not block on itself.
        lock (disposables)
        {
            StopWatchingForChanges();

            foreach (var projectContext in GetProjectContexts())
            {
                // One recursive watcher per context, rooted at its project directory.
                var watcher = new FileSystemWatcher
                {
                    Path = projectContext.ProjectPath,
                    Filter = "*.*",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true
                };

                var subscription = ObserveFileSystemChanges(watcher, projectContext);

                disposables.Add(subscription);
                disposables.Add(watcher);
            }
        }
    }

    private IDisposable ObserveFileSystemChanges(FileSystemWatcher watcher, ProjectContext projectContext)
    {
        // With && binding tighter than ||, a path passes when it is not an existing directory, or
        // when it is one and the event reports Created. Change events for folders are therefore
        // dropped.
        var changed = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(handler => watcher.Changed += handler, handler => watcher.Changed -= handler).Select(e => new
        {
            e.EventArgs.FullPath,
            e.EventArgs.ChangeType
        }).Where(x => x.ChangeType == WatcherChangeTypes.Created && Directory.Exists(x.FullPath) || !Directory.Exists(x.FullPath)).Select(x => x.FullPath);

        var created = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(handler => watcher.Created += handler, handler => watcher.Created -= handler)
            .Select(e => e.EventArgs.FullPath);

        // Only the new path of a rename is reported, so the old name never shows up as deleted.
        var renamed = Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(handler => watcher.Renamed += handler, handler => watcher.Renamed -= handler)
            .Select(e => e.EventArgs.FullPath);

        var deleted = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(handler => watcher.Deleted += handler, handler => watcher.Deleted -= handler)
            .Select(e => e.EventArgs.FullPath);

        var filePaths = Observable.Merge(changed, created, renamed, deleted);

        // Buffer emits a list every 50 ms, empty when nothing happened, hence the count test
        // below. A save that raises several events for one file yields one path after Distinct.
        return filePaths.Buffer(TimeSpan.FromMilliseconds(50)).Subscribe(filePaths =>
        {
            var distinctFilePaths = filePaths.Distinct().Where(path => !IsIgnored(projectContext.ProjectPath, path)).ToList();

            if (distinctFilePaths.Count > 0)
            {
                // Not awaited: the callback returns at once and the work continues on its own.
                ProcessChangesAsync(projectContext, distinctFilePaths).ConfigureAwait(false);
            }
        });
    }

    private static bool IsIgnored(string projectDirectory, string fileName)
    {
        var extension = Path.GetExtension(fileName);

        // Drops editor backups and temp files, for example "Page.razor~" or "x.TMP".
        if (extension.Contains('~') || extension.EndsWith("tmp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IsGenerated(projectDirectory, fileName);
    }

    public static bool IsGenerated(string projectPath, string path)
    {
        // Assumes path starts with projectPath and a separator. For example, projectPath
        // "/src/App" has length 8, so "/src/App/obj/a.cs" finds "obj" at 9, equals the index, and
        // counts as generated. An "obj" deeper down, as in "/src/App/Pages/obj", is not excluded.
        var index = projectPath.Length + 1; // Add the slash

        return path.IndexOf("obj", projectPath.Length) == index || path.IndexOf("bin", projectPath.Length) == index || path.IndexOf(".vs", projectPath.Length) == index;
    }

    private async Task ProcessChangesAsync(ProjectContext context, IEnumerable<string> filePaths)
    {
        logger.Info("Processing: " + string.Join(", ", filePaths));

        // Deferred: existence is checked when Any runs and again when the hub serializes the list.
        var deletedFilePaths = filePaths.Where(path => !File.Exists(path) && !Directory.Exists(path));

        if (deletedFilePaths.Any())
        {
            await callback.Clients.All.SendAsync("didDeleteFilePaths", deletedFilePaths);
        }

        // Parent folders of the changed paths, once each, so clients can refresh those listings.
        var changedDirectories = filePaths.Select(Path.GetDirectoryName).Distinct();

        await callback.Clients.All.SendAsync("didChangeDirectories", changedDirectories);
        await callback.Clients.All.SendAsync("didChangeFiles", filePaths);

        // Goes through the debounced queue, so a burst of batches within 250 ms rebuilds only for
        // the last batch.
        Build(() => RebuildAndCompleteAsync(context, filePaths).ConfigureAwait(false));
    }

    private async Task RebuildAndCompleteAsync(ProjectContext context, IEnumerable<string> filePaths)
    {
        try
        {
            await RebuildProjectAsync(context, filePaths);
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported to clients, and CompleteBuild in the finally
            // still drains the queue; this path does not call Resume.
            logger.Output(ex.Message);

            await callback.Clients.All.SendAsync("didFailToBuildProject");
        }
        finally
        {
            CompleteBuild();
        }
    }

    private async Task RebuildProjectAsync(ProjectContext context, IEnumerable<string> filePaths)
    {
        bool hasErrors = false;

        foreach (var filePath in filePaths)
        {
            // Only changed project files are rebuilt through the CLI. An ApplicationException
            // marks the build failed but the reload still runs; other exceptions reach the caller.
            if (filePath.EndsWith(".csproj"))
            {
                try
                {
                    await DotNetCLI.BuildAsync(filePath);
                }
                catch (ApplicationException ex)
                {
                    hasErrors = true;

                    logger.Output(ex.Message);
                }
            }
        }

        // The whole solution is reopened, and frameworkPerProject keeps each file's chosen target.
        var project = await ReloadProject(context.Project);

        if (hasErrors)
        {
            await callback.Clients.All.SendAsync("didFailToBuildProject");
        }

        // The changed project and every project after it in GetProjects order. If the reload lost
        // the project, project is null and this yields nothing.
        var dependentProjects = this.GetProjects().SkipWhile(p => p != project);

        foreach (var dependentProject in dependentProjects)
        {
            var dependentContext = this.projectContexts.FirstOrDefault(context => context.Project.FilePath == dependentProject.FilePath);

            await dependentContext.ProcessChangesAsync(dependentProject, filePaths);
        }

        await callback.Clients.All.SendAsync("didChangeProject", filePaths);
    }

    /// <summary>
    /// Same client notices as ProcessChangesAsync, without the deletion notice, but rebuilds at
    /// once instead of through the build queue.
    /// </summary>
    public async Task BuildAsync(ProjectContext context, IEnumerable<string> filePaths)
    {
        var changedDirectories = filePaths.Select(Path.GetDirectoryName).Distinct();

        await callback.Clients.All.SendAsync("didChangeDirectories", changedDirectories);
        await callback.Clients.All.SendAsync("didChangeFiles", filePaths);

        await RebuildProjectAsync(context, filePaths);
    }


    private async Task<Project> ReloadProject(Project project)
    {
        // After CloseSolution, OpenAsync reloads every target into the workspace and trims
        // Solution again.
        Workspace.CloseSolution();

        // Falls back to the project file when the solution carries no file path.
        await OpenAsync(Workspace, project.Solution.FilePath ?? project.FilePath);

        return Solution.Projects.FirstOrDefault(p => p.FilePath == project.FilePath);
    }

    public IEnumerable<Project> GetProjects()
    {
        return GetProjects(Solution);
    }

    public async Task<IEnumerable<ProjectResult>> GetProjectFiles()
    {
        var projects = new List<ProjectResult>();
        // One value for every result: each Sdk.Web project with a Program.cs overwrites it, so the
        // last such project in name order decides.
        var interactivity = InteractivityType.None;

        foreach (var project in this.GetProjects().OrderBy(p => p.Name))
        {
            var directory = Path.GetDirectoryName(project.FilePath);
            var directoryResult = GetDirectory(directory);
            var components = new List<string>();
            var vendors = GetVendors(project);

            foreach (var vendor in vendors)
            {
                var templates = await TemplateEngine.GetTemplates("component", vendor);

                foreach (var template in templates.Values)
                {
                    // A template's component name is its first tag that is neither "component" nor
                    // the vendor.
                    var tag = template.Tags.FirstOrDefault(t => t != "component" && t != vendor);

                    if (tag != null)
                    {
                        components.Add(tag);
                    }
                }
            }

            var projectResult = new ProjectResult()
            {
                FilePath = project.FilePath,
                Legacy = File.Exists(Path.Combine(directory, "..", "meta", "app.json")),
                Framework = GetTargetFramework(project),
                Frameworks = frameworkMap[project.FilePath],
                Sdk = GetSdk(project),
                Components = components,
                Vendors = vendors,
                Files = directoryResult.Files,
                Directories = directoryResult.Directories,
                Namespace = project.DefaultNamespace
            };

            if (projectResult.Sdk == "Microsoft.NET.Sdk.Web")
            {
                var document = project.Documents.FirstOrDefault(p => p.Name == "Program.cs");

                if (document != null)
                {
                    var root = await document.GetSyntaxRootAsync();

                    interactivity = DetermineInteractivityType(root);
                }
            }

            projects.Add(projectResult);
        }

        foreach (var project in projects)
        {
            project.Interactivity = interactivity;
        }

        return projects;
    }

    private static InteractivityType DetermineInteractivityType(Microsoft.CodeAnalysis.SyntaxNode root)
    {
        // Only method names reached through member access count, such as
        // builder.Services.AddInteractiveServerRenderMode(); text in strings or comments does not.
        // Both names found give Auto.
        var memberAccesses = root.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.MemberAccessExpressionSyntax>().ToList();

        bool server = memberAccesses.Any(i => i.Name.Identifier.ValueText == "AddInteractiveServerRenderMode");
        bool webAssembly = memberAccesses.Any(i => i.Name.Identifier.ValueText == "AddInteractiveWebAssemblyRenderMode");

        if (server && webAssembly)
        {
            return InteractivityType.Auto;
        }
        else
        if (server)
        {
            return InteractivityType.Server;
        }
        else
        if (webAssembly)
        {
            return InteractivityType.WebAssembly;
        }

        return InteractivityType.None;
    }

    public static bool IsHiddenFile(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Hidden);
        }
        catch (Exception)
        {
            // Unreadable entries count as hidden, so GetDirectory leaves them out.
            return true; // Access error
        }
    }

    private static bool IsHiddenDirectory(string path)
    {
        try
        {
            return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.Hidden);
        }
        catch (Exception)
        {
            return true; // Access error
        }
    }

    public DirectoryResult GetDirectory(string path)
    {
        try
        {
            var files = Enumerable.Empty<string>();
            var directories = Enumerable.Empty<string>();

            // A missing directory gives two empty lists rather than an error.
            if (Directory.Exists(path))
            {
                // Deferred queries: the directory is read when the caller enumerates them, each
                // time, outside this try block. Each level drops its own obj, bin and .vs
                // children.
                files = Directory.EnumerateFiles(path).Where(p => !IsGenerated(path, p) && !IsHiddenFile(p)).OrderBy(f => f);
                directories = Directory.EnumerateDirectories(path).Where(p => !IsGenerated(path, p) && !IsHiddenDirectory(p)).OrderBy(f => f);
            }

            return new DirectoryResult()
            {
                Files = files,
                Directories = directories
            };
        }
        catch (Exception ex)
        {
            throw new ApplicationException($"Cannot read directory {path}", ex);
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);

        // Releases watchers and subscriptions only; the workspace and the contexts are left alone.
        foreach (var disposable in disposables)
        {
            disposable.Dispose();
        }
    }

    public static bool IsWebProject(Project project)
    {
        // Plain substring tests on the raw project file text, not parsed XML, and the file is read
        // on every call.
        var content = File.ReadAllText(project.FilePath);

        return IsServerProject(content) || IsWebAssemblyProject(content) || IsMauiProject(content);
    }

    private static bool IsServerProject(string csproj)
    {
        return csproj.Contains("Microsoft.NET.Sdk.Web");
    }

    public static bool IsServerProject(Project project)
    {
        return IsServerProject(File.ReadAllText(project.FilePath));
    }

    private static bool IsMauiProject(string csproj)
    {
        // Both markers must appear, the Razor SDK and a UseMaui property.
        return csproj.Contains("Microsoft.NET.Sdk.Razor") && csproj.Contains("UseMaui");
    }

    public static bool IsMauiProject(Project project)
    {
        return IsMauiProject(File.ReadAllText(project.FilePath));
    }

    private static bool IsWebAssemblyProject(string csproj)
    {
        return csproj.Contains("Microsoft.NET.Sdk.BlazorWebAssembly");
    }

    public static bool IsWebAssemblyProject(Project project)
    {
        return IsWebAssemblyProject(File.ReadAllText(project.FilePath));
    }

    public Project GetWebAssemblyProject()
    {
        return Solution?.Projects.FirstOrDefault(IsWebAssemblyProject);
    }

    public Project GetServerProject()
    {
        return Solution?.Projects.FirstOrDefault(IsServerProject);
    }

    public static string GetTargetFramework(Project project)
    {
        // Roslyn names each target of a multi-targeted project with its framework in parentheses,
        // so "App(net8.0)" gives "net8.0".
        var match = System.Text.RegularExpressions.Regex.Match(project.Name, @"\(([^)]*)\)");

        var targetFramework = match.Groups[1].Value;

        if (!String.IsNullOrEmpty(targetFramework))
        {
            return targetFramework;
        }

        // Otherwise reads the project file. Elements inside an XML namespace do not match these
        // unqualified names, so such a file falls through to null.
        var doc = XDocument.Load(project.FilePath);
        var framework = doc.Descendants("TargetFramework").FirstOrDefault();

        if (framework != null)
        {
            // The last entry wins: "net8.0;net9.0" gives "net9.0".
            return framework.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        }

        var frameworks = doc.Descendants("TargetFrameworks").FirstOrDefault();

        if (frameworks != null)
        {
            return frameworks.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        }

        return null; // Legacy project
    }

    private static string GetSdk(Project project)
    {
        var doc = XDocument.Load(project.FilePath);
        // Descendants of the document include the root, so this is normally the root Project
        // element.
        var sdk = doc.Descendants("Project").FirstOrDefault();

        if (sdk != null)
        {
            return sdk.Attribute("Sdk").Value;
        }

        return null;
    }

    private static IEnumerable<string> GetVendors(Project project)
    {
        var doc = XDocument.Load(project.FilePath);

        // Deferred over the loaded document. Package ids starting with "System" or "Microsoft" are
        // left out, so "Radzen.Blazor" stays.
        return doc.Descendants("PackageReference").Select(reference => reference.Attribute("Include").Value).Where(value => !value.StartsWith("System") && !value.StartsWith("Microsoft"));
    }

    public void EnsureProjectVersions()
    {
        foreach (var project in this.GetProjects())
        {
            if (IsWebProject(project))
            {
                var doc = XDocument.Load(project.FilePath);
                var framework = doc.Descendants("TargetFramework").FirstOrDefault();

                if (framework != null)
                {
                    // Only web projects with a single TargetFramework element are checked, and
                    // only when every listed target is unsupported. "netcoreapp3.1" throws;
                    // "net5.0;net8.0" passes.
                    var versions = framework.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var unsupported = versions.Where(version => version.StartsWith("netstandard2") || version.StartsWith("netcoreapp3") || version.StartsWith("net5"));

                    if (versions.Length == unsupported.Count())
                    {
                        throw new NotSupportedException($"{project.Name} targets unsupported framework{(unsupported.Count() > 1 ? "s" : "")} {string.Join(", ", unsupported)}.");
                    }
                }
            }
        }
    }

    public Project GetRunnableProject()
    {
        var projects = this.GetProjects();

        var server = projects.FirstOrDefault(IsServerProject);
        var webAssembly = projects.FirstOrDefault(IsWebAssemblyProject);

        // A MAUI project wins, then a server project, then a WebAssembly one; null when none
        // exists.
        return projects.FirstOrDefault(IsMauiProject) ?? server ?? webAssembly;
    }

    public void ChangeFramework(string fileName, string framework, bool lifeCycle, Radzen.Design.IDesignTimeContext designContext, Action<ProjectContext> activate)
    {
        var context = projectContexts.FirstOrDefault(p => p.Project.FilePath == fileName);

        // Selects from the workspace's full solution, which still holds every target, and then
        // keeps only the requested one, and the chosen one of every other project.
        var solution = Workspace.CurrentSolution;
        var projects = solution.Projects.Where(p => p.FilePath == fileName).ToList();
        // Matches by the parenthesised target in the project name; when nothing matches, nothing
        // changes.
        var matchingProject = projects.FirstOrDefault(p => SolutionContext.GetTargetFramework(p) == framework);

        if (matchingProject != null)
        {
            // Recorded first, because the loop below keeps each project whose target equals this
            // table's entry.
            frameworkPerProject[fileName] = framework;

            // The previous trimmed solution, kept so surviving projects can copy their adjusted
            // options from it.
            var curated = Solution;

            Solution = solution;

            foreach (var project in solution.Projects)
            {
                // Each project keeps only its chosen target, as OpenAsync left it. The targets it
                // kept take back the parse options and analyzers it gave them; the newly chosen
                // one is given them the same way.
                if (SolutionContext.GetTargetFramework(project) != frameworkPerProject[project.FilePath])
                {
                    Solution = Solution.RemoveProject(project.Id);
                }
                else if (curated.GetProject(project.Id) is Project kept)
                {
                    Solution = Solution.WithProjectParseOptions(kept.Id, kept.ParseOptions).WithProjectAnalyzerReferences(kept.Id, kept.AnalyzerReferences);
                }
                else if (project.ParseOptions is Microsoft.CodeAnalysis.CSharp.CSharpParseOptions options)
                {
                    Solution = Solution.WithProjectParseOptions(project.Id, options.WithDocumentationMode(DocumentationMode.None).WithPreprocessorSymbols(options.PreprocessorSymbolNames.Append("RADZEN")))
                        .WithProjectAnalyzerReferences(project.Id, project.AnalyzerReferences.Where(a => !RunningInVisualStudio || a.Display.Contains("Razor")));
                }
            }

            // Fetched again because Solution was rebuilt and the earlier Project object belongs to
            // the full solution.
            matchingProject = Solution.GetProject(matchingProject.Id);

            projectContexts.Remove(context);

            context.Unload();

            var newContext = new ProjectContext(callback, IsWebProject(matchingProject), lifeCycle, this, designContext, matchingProject, logger);

            // The new context is appended, so the list no longer follows GetProjects order.
            projectContexts.Add(newContext);

            activate(newContext);
        }
    }
}
