/*
 * Keeps one Roslyn project ready for design-time use. Rebuild takes the project's compilation and
 * rewrites its syntax trees: internal rewriting, injecting configure code into the program or
 * startup class for web projects, and stripping life-cycle methods from layout components. It then
 * builds Razor project engines from the resulting references, emits and loads the assembly into a
 * fresh LoadContext, and reports success or failure to every SignalR client. Beside this it keeps
 * a completion project that mirrors the design compilation plus edited trees, from which code fix
 * providers, refactoring providers and analyzers are gathered on demand and cached until the next
 * Rebuild. A dictionary of opened file texts is shared by the editor file methods and refreshed by
 * ProcessChangesAsync, which also starts a rebuild when code files change. Embedded .resx files
 * are turned into binary .resources and attached only when the project's own assembly is emitted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using Radzen.Design;
using Microsoft.CodeAnalysis.Razor;
using Microsoft.AspNetCore.Razor.Language;
using System.Text;
using System.Resources;

namespace Radzen.Server
{
    /// <summary>
    /// Holds the design-time state of one Roslyn project: its compilations, the loaded assembly,
    /// the Razor engines and the editor caches.
    /// </summary>
    public class ProjectContext : IDisposable
    {
        readonly SolutionContext solution;
        readonly IDesignTimeContext context;
        readonly ILogger logger;
        /// <summary>
        /// Built lazily by CreateCompletionProject and set to null by Rebuild. While it is null,
        /// the provider and analyzer getters return empty results and GetDocument returns null.
        /// </summary>
        Project completionProject;
        readonly IHubContext<ProjectHub> callback;
        /// <summary>
        /// The provider lists and the analyzer array are caches filled on first request and cleared
        /// by Rebuild. For analyzers, an empty array means not computed yet.
        /// </summary>
        IReadOnlyList<CodeRefactoringProvider> codeRefactoringProviders;
        IReadOnlyList<CodeFixProvider> codeFixProviders;
        ImmutableArray<DiagnosticAnalyzer> analyzers;
        /// <summary>
        /// Set by Configure once a Program or MauiProgram class has been handled, so only the first
        /// such class met during a traversal is rewritten. TraverseCompilation resets it.
        /// </summary>
        bool programFound = false;

        public Project Project { get; set; }

        public string DefaultRootNamespace { get; private set; }

        /// <summary>
        /// The project's compilation with the RadzenPlaceholder assembly added as a reference,
        /// after TraverseCompilation has replaced its syntax trees with their rewritten forms.
        /// </summary>
        public CSharpCompilation DesignCompilation { get; set; }

        public DefaultMetadataReferenceFeature DefaultMetadataReferenceFeature { get; set; } = new DefaultMetadataReferenceFeature();

        /// <summary>
        /// Rebuild assigns this before TraverseCompilation runs. Compilations are immutable, so it
        /// keeps the trees as they were before rewriting.
        /// </summary>
        public CSharpCompilation Compilation { get; set; }

        public Assembly Assembly { get; private set; }

        /// <summary>
        /// The design compilation's own references plus a reference to the design compilation
        /// itself. Rebuild hands these to the Razor engines.
        /// </summary>
        public IEnumerable<MetadataReference> References { get; private set; }

        public MetadataReference Reference { get; set; }

        LoadContext LoadContext { get; set; }

        /// <summary>
        /// Starts as DefaultNamespace + ".Program". Configure replaces it with the full name of the
        /// program class it finds, or with "RadzenProgram" when the project uses top-level
        /// statements.
        /// </summary>
        public string ProgramType { get; set; }

        public RazorProjectEngine PageProjectEngine { get; set; }

        public RazorProjectEngine RawProjectEngine { get; set; }

        public RazorProjectEngine TemplateProjectEngine { get; set; }

        public InjectMetadataFeature InjectMetadataFeature { get; set; }

        public bool OverrideLifeCycle { get; private set; }

        /// <summary>
        /// Evaluates to null when the project's parse options are not C# options.
        /// </summary>
        CSharpParseOptions CSharpParseOptions => Project.ParseOptions as CSharpParseOptions;

        public IList<SyntaxTree> GlobalUsings { get; private set; }

        private bool IsWebProject { get; set; }

        readonly Reflector reflector = new Reflector();

        /// <summary>
        /// Lets a diagnostic match a provider through a second fixable id: a provider whose
        /// FixableDiagnosticIds holds RemoveUnnecessaryImportsFixable is also offered for CS8019.
        /// </summary>
        readonly Dictionary<string, string> customDiagVsFixMap = new Dictionary<string, string> {
            { "CS8019","RemoveUnnecessaryImportsFixable" }
        };

        /// <summary>
        /// Maps a file path to its current editor text. Keys use the dictionary's default string
        /// comparison, so a path must match exactly, including case.
        /// </summary>
        readonly Dictionary<string, string> openedFiles = new Dictionary<string, string>();

        public ProjectContext(IHubContext<ProjectHub> callback, bool webProject, bool overrideLifeCycle, SolutionContext solution, IDesignTimeContext context, Project project, ILogger logger)
        {
            this.callback = callback;
            this.solution = solution;
            this.context = context;

            Project = project;
            DefaultRootNamespace = project.DefaultNamespace;
            // A first guess at the entry type; TraverseCompilation may overwrite it through
            // Configure.
            ProgramType = Project.DefaultNamespace + ".Program";
            OverrideLifeCycle = overrideLifeCycle;
            this.logger = logger;
            IsWebProject = webProject;

            InjectMetadataFeature = new InjectMetadataFeature(context);
        }

        public bool HasRadzenReference()
        {
            // Matches on the display text of each metadata reference ending in the
            // Radzen.Blazor.dll file name.
            return Project.MetadataReferences.Any(reference => reference.Display.EndsWith("Radzen.Blazor.dll"));
        }

        public string ProjectPath => Path.GetDirectoryName(Project.FilePath);
        public string OutputPath => Path.GetDirectoryName(Project.OutputFilePath);

        /// <summary>
        /// Awaited by Rebuild after the assembly has loaded and before IsReadyToRender is set. A
        /// failure inside it goes to Rebuild's error handling.
        /// </summary>
        public Func<Task> ProjectReady { get; internal set; }

        /// <summary>
        /// Writes one log line per project-load progress report: file path, operation and elapsed
        /// time.
        /// </summary>
        class Progress : IProgress<ProjectLoadProgress>
        {
            private readonly Logger logger;

            public Progress(Logger logger) 
            {
                this.logger = logger;
            }

            public void Report(ProjectLoadProgress value)
            {
                logger.Info($"{value.FilePath} : {value.Operation} ({value.ElapsedTime})");
            }
        }

        /// <summary>
        /// Returns the assembly it was built with for any requested path and ignores dependency
        /// locations. GetAnalyzers uses it so the features assembly that is already loaded is used
        /// as the analyzer source.
        /// </summary>
        class AnalyzerAssemblyLoader : IAnalyzerAssemblyLoader
        {
            private Assembly assembly;

            public AnalyzerAssemblyLoader(Assembly assembly)
            {
                this.assembly = assembly;
            }

            public void AddDependencyLocation(string fullPath)
            {
                
            }

            public Assembly LoadFromPath(string fullPath)
            {
                return assembly;
            }
        }

        /// <summary>
        /// Throws CompilationFailedException with the error diagnostics if the compilation has any
        /// errors. Otherwise it emits into memory and loads the image into the given load context.
        /// Emit errors raise the same exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Assembly Compile(Compilation compilation, System.Runtime.Loader.AssemblyLoadContext context)
        {
            var diagnostics = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
            if(diagnostics.Any()) throw new CompilationFailedException(diagnostics);

            using (var ms = new MemoryStream())
            {
                EmitResult result = null;
                // Only the project's own assembly gets the converted .resx resources, because
                // their manifest names are built from the project's default namespace.
                if(compilation.AssemblyName == Project.AssemblyName) 
                {
                    var resources = EmbeddedResources();
                    result = compilation.Emit(ms, manifestResources: resources);
                }
                else 
                {
                    result = compilation.Emit(ms);
                }

                if(!result.Success) 
                {
                    diagnostics = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);
                    throw new CompilationFailedException(diagnostics);
                }

                // Emit leaves the stream positioned at its end, so it is rewound for
                // LoadFromStream to read the whole image.
                ms.Seek(0, SeekOrigin.Begin);
                return context.LoadFromStream(ms);
            }
        }

        /// <summary>
        /// Loads into the LoadContext created by the last Rebuild, which is null before the first
        /// Rebuild.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Assembly Compile(Compilation compilation)
        {
            return Compile(compilation, LoadContext);
        }

        /// <summary>
        /// Compiles the design compilation into a context supplied by the caller instead of the one
        /// this class owns.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Assembly CompileIn(LoadContext context)
        {
            return Compile(DesignCompilation, context);
        }

        /// <summary>
        /// IsReady turns true once the Razor engines exist, before the assembly is compiled.
        /// IsReadyToRender turns true only after the assembly is loaded and ProjectReady has
        /// finished. Rebuild clears both at its start, so a failure leaves them false from that
        /// point on.
        /// </summary>
        public bool IsReady { get; private set; }

        public bool IsReadyToRender { get; private set; }

        /// <summary>
        /// Reads the project file as XML and builds one manifest resource for each EmbeddedResource
        /// element that has an Update attribute, a .resx extension and a LastGenOutput child.
        /// Descendants is called with a name that has no namespace, so only elements without an XML
        /// namespace are matched.
        /// </summary>
        public List<ResourceDescription> EmbeddedResources()
        {
            var doc = XDocument.Load(Project.FilePath);

            var embeddedResources = new List<ResourceDescription>();
            foreach (var node in doc.Descendants("EmbeddedResource"))
            {
                var update = node.Attribute("Update");

                if (update != null)
                {
                    var path = update.Value.Replace('/',Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    var extension = Path.GetExtension(path);
                    if (extension.Equals(".resx", StringComparison.OrdinalIgnoreCase) && node.Elements("LastGenOutput").FirstOrDefault() != null)
                    {
                        // Example: Update "Resources\Strings.resx" with default namespace MyApp
                        // gives key Resources.Strings and manifest name
                        // MyApp.Resources.Strings.resources.
                        var resourceKey = path.Replace(Path.DirectorySeparatorChar, '.').Replace(extension, "");
                        var manifestResourceName = Project.DefaultNamespace + "." + resourceKey + ".resources";

                        var fullFilename = Path.Join(Path.GetDirectoryName(Project.FilePath), path);
                        // A resource whose file cannot be read or converted is skipped without
                        // notice, and the rest are still attached.
                        try
                        {
                            var resourceData = ProvideResourceData(fullFilename);
                            // The stream is built once, here, and the lambda returns that same
                            // instance each time it is called.
                            embeddedResources.Add(new ResourceDescription(manifestResourceName, () => resourceData, isPublic: true));
                        }
                        catch (Exception) { }
                    }
                }
            }
            return embeddedResources;
        }

        /// <summary>
        /// Gets the item from the engine's file system, with the file kind taken from the
        /// extension. It swaps in the given in-memory source, scoped to the project's assembly
        /// name, and runs either runtime or design-time Razor processing.
        /// </summary>
        public RazorCodeDocument ProcessFile(string fileName, string source, RazorProjectEngine projectEngine, bool designTime)
        {
            var item = projectEngine.FileSystem.GetItem(fileName, FileKinds.GetFileKindFromFilePath(fileName));

            item = ScopedProjectItem.Create(item, source, Project.AssemblyName);

            if(!designTime) return projectEngine.Process(item);
            else return projectEngine.ProcessDesignTime(item);
        }

        /// <summary>
        /// For each changed path: a file that still exists and is a document of the new project has
        /// its cached text reloaded from disk, and a deleted file is dropped from the cache. Any
        /// .razor, .cshtml or .cs path, even a deleted one, triggers a single rebuild after all
        /// paths are handled. The extension test is case-sensitive.
        /// </summary>
        internal async Task ProcessChangesAsync(Project project, IEnumerable<string> filePaths)
        {
            var shouldRebuild = false;

            foreach(var filePath in filePaths)
            {
                var document = project.Documents.FirstOrDefault(d => d.FilePath == filePath);
                var fileExists = File.Exists(filePath);

                if(document != null && fileExists)
                {
                    var source = await File.ReadAllTextAsync(filePath);
                    UpdateFile(filePath, source);
                }
                else if(!fileExists)
                {
                    CloseFile(filePath);
                }

                var extension = Path.GetExtension(filePath);
                if(extension == ".razor" || extension == ".cshtml" || extension == ".cs")
                {
                    shouldRebuild = true;
                }
            }

            // Replaced before Rebuild, so the rebuild compiles the new project snapshot.
            Project = project;

            if(shouldRebuild) 
            {
                await Rebuild(false);
            }
        }

        /// <summary>
        /// Resets readiness and every cache, unloads the previous assembly, then rewrites,
        /// references, builds the engines, compiles and loads, in that order. The engines need
        /// References, which need the traversed compilation.
        /// </summary>
        public async Task Rebuild(bool throwOnBuildError = false)
        {
            try
            {
                IsReady = IsReadyToRender = false;
                completionProject = null;
                codeFixProviders = null;
                analyzers = ImmutableArray<DiagnosticAnalyzer>.Empty;
                codeRefactoringProviders = null;

                // Releases the old assembly before a new LoadContext replaces the reference to the
                // old one.
                Unload();

                var compilation = await logger.MeasureAsync("GetCompilationAsync", () => Project.GetCompilationAsync());
                DesignCompilation = compilation as CSharpCompilation;
                // Adds the assembly that contains RadzenPlaceholder, so the design compilation can
                // resolve types from it.
                DesignCompilation = DesignCompilation.AddReferences(
                        MetadataReference.CreateFromFile(typeof(Server.Components.RadzenPlaceholder).Assembly.Location)
                    );

                LoadContext = new LoadContext(solution, DesignCompilation.References, logger);
                // Taken before TraverseCompilation reassigns DesignCompilation, so it holds the
                // compilation as it was before rewriting.
                Compilation = DesignCompilation;
                await logger.MeasureAsync("TraverseCompilation", () => TraverseCompilation());
                // Taken after traversal, so the reference and References describe the rewritten
                // compilation.
                Reference = DesignCompilation.ToMetadataReference();

                References = DesignCompilation.References.Concat(new[] { Reference });

                DefaultMetadataReferenceFeature.References = References.ToArray();

                PageProjectEngine = DefaultMetadataReferenceFeature.CreateProjectEngine(InjectMetadataFeature, DefaultRootNamespace, ProjectPath);

                RawProjectEngine = DefaultMetadataReferenceFeature.CreateProjectEngine(null, DefaultRootNamespace, ProjectPath);

                // The template engine is only rebuilt outside Visual Studio. Otherwise it keeps
                // whatever value it had before.
                if(!solution.RunningInVisualStudio) TemplateProjectEngine = DefaultMetadataReferenceFeature.CreateTemplateProjectEngine(DefaultRootNamespace, ProjectPath);

                IsReady = true;

                Assembly = logger.Measure("Compile assembly", () => Compile(DesignCompilation));

                if(ProjectReady != null) await ProjectReady();

                IsReadyToRender = true;

                // Sent to every connected hub client with the project file path.
                await callback.Clients.All.SendAsync("didBuildProject", Project.FilePath);
            }
            catch(Exception ex)
            {
                // With throwOnBuildError the exception is rethrown and no failure message is sent.
                // Otherwise the message is logged unless a solution build is running, and clients
                // get didFailToBuildProject.
                if(throwOnBuildError) throw;
                else 
                {
                    if(!solution.IsBuildRunning)
                    {
                        logger.Output(ex.Message);
                    }
                    await callback.Clients.All.SendAsync("didFailToBuildProject", Project.FilePath);
                }
            }
        }

        /// <summary>
        /// Clears the renderer cache, drops Assembly, disposes the load context and forces a
        /// garbage collection. It does nothing before the first Rebuild.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Unload()
        {
            if(LoadContext != null)
            {
                RemoteRenderer.ClearCache();

                Assembly = null;

                LoadContext.Dispose();

                GC.Collect();
            }
        }

        /// <summary>
        /// Looks up a document in the completion project by exact file path. Returns null when
        /// there is no completion project or no match.
        /// </summary>
        public Document GetDocument(string filePath)
        {
            return completionProject?.Documents.FirstOrDefault(d => d.FilePath == filePath);
        }

        public IReadOnlyList<CodeRefactoringProvider> GetCodeRefactoringProviders()
        {
            if(completionProject == null) return Array.Empty<CodeRefactoringProvider>();
            if(codeRefactoringProviders != null) return codeRefactoringProviders;

            // Ordered by the Sort helper, keyed on the Name of each provider's export attribute.
            codeRefactoringProviders = GetExports<CodeRefactoringProvider>()
                .Sort((ExportCodeRefactoringProviderAttribute attribute) => attribute.Name)
                .ToList();

            return codeRefactoringProviders;
        }

        /// <summary>
        /// Composes a MEF container from the completion project's analyzer assemblies plus
        /// Microsoft.CodeAnalysis.CSharp.Features and returns every export of T. ToList
        /// materializes the exports before the container is disposed. The completion project must
        /// already exist.
        /// </summary>
        internal IList<T> GetExports<T>()
        {
            var assemblies = GetAnalyzerAssemblies();
            var features = Assembly.Load("Microsoft.CodeAnalysis.CSharp.Features");
            assemblies.Add(features);

            var configuration = new ContainerConfiguration()
                .WithAssemblies(assemblies);

            using (var container = configuration.CreateContainer())
            {
                return container.GetExports<T>().ToList();
            }
        }

        /// <summary>
        /// Loads the assembly behind each analyzer file reference and keeps only those whose
        /// GetTypes succeeds and returns at least one type. Assemblies that throw while loading
        /// their types are left out of composition.
        /// </summary>
        private IList<Assembly> GetAnalyzerAssemblies()
        {
            return completionProject.AnalyzerReferences
                .OfType<AnalyzerFileReference>()
                .Select(analyzerFileReference => analyzerFileReference.GetAssembly())
                .OfType<Assembly>()
                .Where(assembly =>
                {
                    try
                    {
                        return assembly.GetTypes().Any();
                    }
                    catch
                    {
                        return false;
                    }
                }).ToList();
        }

        /// <summary>
        /// Gathers providers from two sources: MEF exports, and direct creation of each
        /// non-abstract CodeFixProvider subclass whose export attribute lists the project's
        /// language. Creation failures are logged and skipped, and providers with no fixable ids
        /// are dropped.
        /// </summary>
        private IReadOnlyList<CodeFixProvider> GetCodeFixProviders()
        {
            if(completionProject == null) return Array.Empty<CodeFixProvider>();
            if(codeFixProviders != null) return codeFixProviders;

            var fixes = GetExports<CodeFixProvider>();

            var providers = GetAnalyzerAssemblies()
                .SelectMany(assembly => assembly.DefinedTypes)
                .Where(x => !x.IsAbstract)
                .Where(x => x.IsSubclassOf(typeof(CodeFixProvider)))
                .Select(x =>
                {
                    try
                    {
                        var attr = x.GetCustomAttribute<ExportCodeFixProviderAttribute>();
                        if (attr == null) return null;
                        if (attr.Languages == null || !attr.Languages.Contains(completionProject.Language)) return null;
                        return Activator.CreateInstance(x.AsType()) as CodeFixProvider;
                    }
                    catch(Exception e)
                    {
                        logger.Info("Failed to create code fix provider " + x.FullName + " " + e.Message);
                        return null;
                    }
                })
                .Where(x => x != null && x.FixableDiagnosticIds.Any())
                .ToList();

            // The directly created providers come first, and DistinctBy keeps the first item of
            // each runtime type, so they win over a MEF export of the same type.
            codeFixProviders = providers.Concat(fixes).DistinctBy(x => x.GetType()).Sort((ExportCodeFixProviderAttribute attribute) => attribute.Name)
                .ToList();
            return codeFixProviders;
        }

        /// <summary>
        /// True when the provider lists the id itself, or the id mapped in customDiagVsFixMap: for
        /// CS8019 it checks both CS8019 and RemoveUnnecessaryImportsFixable.
        /// </summary>
        private bool HasFix(CodeFixProvider codeFixProvider, string diagnosticId)
        {
            return codeFixProvider.FixableDiagnosticIds.Any(id => id == diagnosticId) || (customDiagVsFixMap.ContainsKey(diagnosticId) && codeFixProvider.FixableDiagnosticIds.Any(id => id == customDiagVsFixMap[diagnosticId]));
        }

        /// <summary>
        /// For each diagnostic, every matching provider registers into one shared context, whose
        /// callback appends to a single list. The result is a flat list across all diagnostics, in
        /// order, and it is empty when there is no completion project.
        /// </summary>
        public async Task<IReadOnlyList<CodeAction>> GetCodeFixActions(Document document, IEnumerable<Diagnostic> diagnostics)
        {
            var codeFixProviders = GetCodeFixProviders();
            var actions = new List<CodeAction>();

            foreach(var diagnostic in diagnostics)
            {
                var codeFixProvidersForDiagnostic = codeFixProviders.Where(x => HasFix(x, diagnostic.Id));

                var codeFixContext = new CodeFixContext(document, diagnostic, (a, d) => actions.Add(a), CancellationToken.None);

                foreach (var codeFixProvider in codeFixProvidersForDiagnostic)
                {
                    await codeFixProvider.RegisterCodeFixesAsync(codeFixContext);
                }
            }

            return actions;
        }

        /// <summary>
        /// Combines the completion project's analyzer references with the features assembly,
        /// reusing the loaded assembly through AnalyzerAssemblyLoader, and takes the analyzers for
        /// the project's language.
        /// </summary>
        public ImmutableArray<DiagnosticAnalyzer> GetAnalyzers()
        {
            if(completionProject == null) return ImmutableArray<DiagnosticAnalyzer>.Empty;
            // IsDefaultOrEmpty treats an empty result as not cached, so a project that yields no
            // analyzers recomputes them on every call.
            if(!analyzers.IsDefaultOrEmpty) return analyzers;

            var features = Assembly.Load("Microsoft.CodeAnalysis.CSharp.Features");

            var reference = new AnalyzerFileReference(features.Location, new AnalyzerAssemblyLoader(features));

            analyzers = completionProject.AnalyzerReferences.Append(reference).SelectMany(x => x.GetAnalyzers(completionProject.Language)).ToImmutableArray();

            return analyzers;
        }

        /// <summary>
        /// Runs every refactoring provider over the span and collects the offered actions in
        /// provider order.
        /// </summary>
        public async Task<IEnumerable<CodeAction>> GetRefactorActions(Document document, TextSpan textSpan)
        {
            var codeRefactoringProviders = GetCodeRefactoringProviders();

            var codeActions = new List<CodeAction>();

            foreach (var codeRefactoringProvider in codeRefactoringProviders)
            {
                var context = new CodeRefactoringContext(document, textSpan, action => {
                    // In .razor documents, actions whose title starts with "Generate" or contains
                    // "'__o" are not collected.
                    if(document.FilePath.EndsWith(".razor"))
                    {
                        if(action.Title.StartsWith("Generate") || action.Title.Contains("'__o")) return;
                    }
                    codeActions.Add(action);
                }, CancellationToken.None);

                await codeRefactoringProvider.ComputeRefactoringsAsync(context);
            }

            return codeActions;
        }

        /// <summary>
        /// The first call copies the project without documents, with documentation comments parsed,
        /// and adds each design-compilation tree as a document. Every call then overlays the given
        /// compilation's trees that have a path, replacing any document already at that path. The
        /// result is kept, so overlays build up until Rebuild clears it.
        /// </summary>
        public Project CreateCompletionProject(Compilation compilation)
        {
            if(completionProject == null)
            {
                // DocumentationMode.Parse makes documentation comments parse into structured
                // trivia without reporting diagnostics for them.
                var parseOptions = Project.ParseOptions as CSharpParseOptions; 
                completionProject = Project.RemoveDocuments(Project.Documents.Select(d => d.Id).ToImmutableArray())
                                           .RemoveAdditionalDocuments(Project.AdditionalDocuments.Select(d => d.Id).ToImmutableArray())
                                           .WithParseOptions(parseOptions.WithDocumentationMode(DocumentationMode.Parse));

                foreach(var syntaxTree in DesignCompilation.SyntaxTrees)
                {
                    var document = completionProject.AddDocument(syntaxTree.FilePath, syntaxTree.GetRoot(), filePath: syntaxTree.FilePath);
                    completionProject = document.Project;
                }
            }

            foreach(var syntaxTree in compilation.SyntaxTrees)
            {
                if(!string.IsNullOrEmpty(syntaxTree.FilePath))
                {
                    if (syntaxTree.FilePath.EndsWith(".razor"))
                    {
                        // For a .razor file such as Pages/Index.razor, the matching generated
                        // document Pages_Index_razor.g.cs (SDK 10: Pages/Index_razor.g.cs) is
                        // removed, so the component is not declared twice.
                        var relativePath = Path.GetRelativePath(ProjectPath, syntaxTree.FilePath);
                        // Example: Shared/NavMenu.razor gives name Shared_NavMenu_razor.g.cs and
                        // generatorName "/Shared/NavMenu_razor.g.cs" when the separator is '/'.
                        // Only the first document matching either one is removed.
                        var name = relativePath.Replace(Path.DirectorySeparatorChar, '_').Replace('.', '_') + ".g.cs";
                        var generatorName = Path.DirectorySeparatorChar + Path.ChangeExtension(relativePath, null) + "_razor.g.cs";
                        var existingDocument = completionProject.Documents.FirstOrDefault(d => d.FilePath.EndsWith(name) || d.FilePath.EndsWith(generatorName));
                        if (existingDocument != null && completionProject.ContainsDocument(existingDocument.Id))
                        {
                            completionProject = completionProject.RemoveDocument(existingDocument.Id);
                        }
                    }

                    // Removes every document already registered under this path, including one
                    // added by an earlier call, so each path appears once before the new tree is
                    // added.
                    var documentIds = completionProject.Solution.GetDocumentIdsWithFilePath(syntaxTree.FilePath);
                    foreach (var documentId in documentIds)
                    {
                        if (completionProject.ContainsDocument(documentId))
                        {
                            completionProject = completionProject.RemoveDocument(documentId);
                        }
                    }

                    var document = completionProject.AddDocument(syntaxTree.FilePath, syntaxTree.GetRoot(), filePath: syntaxTree.FilePath);
                    completionProject = document.Project;
                }
            }

            return completionProject;
        }

        /// <summary>
        /// Rewrites each tree of the design compilation, applies Configure in web projects, and
        /// collects global usings into standalone trees. It then strips life-cycle methods unless
        /// the assembly is Radzen.Blazor.
        /// </summary>
        public async Task TraverseCompilation()
        {
            programFound = false;

            GlobalUsings = new List<SyntaxTree>();

            var rewriter = new InternalRewriter();

            foreach(var syntaxTree in DesignCompilation.SyntaxTrees)
            {
                // Tracks the tree that is currently in DesignCompilation, since ReplaceSyntaxTree
                // needs the instance that is actually present.
                var existingSyntaxTree = syntaxTree;

                var root = await syntaxTree.GetRootAsync();

                var rewrittenRoot = rewriter.Visit(root);

                if (rewrittenRoot != root)
                {
                    var rewrittenSyntaxTree = existingSyntaxTree.WithRootAndOptions(rewrittenRoot, syntaxTree.Options);
                    DesignCompilation = DesignCompilation.ReplaceSyntaxTree(existingSyntaxTree, rewrittenSyntaxTree);
                    existingSyntaxTree = rewrittenSyntaxTree;
                    // Re-reads the root from the new tree, so Configure and the next comparison
                    // work on nodes of the tree now in the compilation.
                    rewrittenRoot = await rewrittenSyntaxTree.GetRootAsync();
                }

                if (IsWebProject)
                {
                    rewrittenRoot = Configure(rewrittenRoot);
                }

                // Compares against the original root, so it is true if either rewriting step
                // changed the tree. The replacement targets existingSyntaxTree, the instance
                // currently in the compilation.
                if (rewrittenRoot != root)
                {
                    var configuredSyntaxTree = existingSyntaxTree.WithRootAndOptions(rewrittenRoot, syntaxTree.Options);
                    DesignCompilation = DesignCompilation.ReplaceSyntaxTree(existingSyntaxTree, configuredSyntaxTree);
                }

                // Global usings are read from the final root. A GlobalKeyword equal to the default
                // token means the using is not global.
                var globalUsings = rewrittenRoot.DescendantNodes().OfType<UsingDirectiveSyntax>().Where(s => s.GlobalKeyword != default(SyntaxToken)).ToList();
                if(globalUsings.Any())
                {
                    // Each file's global usings become a separate tree with an empty path, for
                    // other code to reuse.
                    var tree = SyntaxFactory.SyntaxTree(SyntaxFactory.CompilationUnit().WithUsings(SyntaxFactory.List(globalUsings)),
                        syntaxTree.Options,
                        "");

                    GlobalUsings.Add(tree);
                }
            }

            if(OverrideLifeCycle && Project.AssemblyName != "Radzen.Blazor")
            {
                await OverrideLifeCycleOfComponents();
            }
        }

        /// <summary>
        /// Tries three cases in priority order: the first MauiProgram or Program class, then
        /// top-level statements, then a Startup class that has ConfigureServices. If none applies,
        /// it returns the root unchanged.
        /// </summary>
        private SyntaxNode Configure(SyntaxNode root)
        {
            var programClass = ProgramRewriter.FindMauiProgram(root) ?? ProgramRewriter.FindProgram(root);

            if (programClass != null && !programFound)
            {
                programFound = true;

                // CreateMauiApp is preferred over Main. When neither exists the root comes back
                // unchanged, but programFound stays set, so later trees skip this branch and go
                // straight to the top-level statement and Startup checks.
                var main = ProgramRewriter.FindCreateMauiApp(programClass) ?? ProgramRewriter.FindMain(programClass);

                if (main != null)
                {
                    if(programClass.TryGetFullName(out var name))
                    {
                        ProgramType = name;
                    }

                    root = ProgramRewriter.AppendConfigureMethod(DesignCompilation, root, programClass, main, this.OverrideLifeCycle);
                }

                return root;
            }

            // Reached for trees without a handled program class. If they hold top-level
            // statements, the configure method is appended and ProgramType becomes
            // "RadzenProgram".
            var traversedGlobalStatements = ProgramRewriter.FindGlobalStatements(root);
            if (traversedGlobalStatements.Any())
            {
                var compilationUnit = root as CompilationUnitSyntax;

                root = ProgramRewriter.AppendConfigureMethod(DesignCompilation, compilationUnit, traversedGlobalStatements, OverrideLifeCycle);
                ProgramType = "RadzenProgram";

                return root;
            }

            // The Startup case only rewrites when ConfigureServices is present, and it leaves
            // ProgramType unchanged.
            var startupClass = ProgramRewriter.FindStartup(root);
            if (startupClass != null)
            {
                var configureServicesMethod = ProgramRewriter.FindConfigureServices(startupClass);
                if (configureServicesMethod != null)
                {
                    root = ProgramRewriter.RewriteConfigure(DesignCompilation, root, startupClass, configureServicesMethod, OverrideLifeCycle);
                }
            }
            return root;
        }

        /// <summary>
        /// Finds source types that implicitly convert to LayoutComponentBase. Each tree declaring
        /// them, and the trees of their base type unless it is named ComponentBase or LayoutBase,
        /// has its life-cycle methods removed. Trees ending in razor.g.cs also get their members
        /// initialized.
        /// </summary>
        private async Task OverrideLifeCycleOfComponents()
        {
            var component = DesignCompilation.GetTypeByMetadataName("Microsoft.AspNetCore.Components.LayoutComponentBase");
            if (component != null)
            {
                var typesDerivedFromLayoutComponentBase = DesignCompilation.GetSymbolsWithName(name => true, SymbolFilter.Type)
                    .OfType<ITypeSymbol>()
                    .Where(type => DesignCompilation.ClassifyConversion(type, component).IsImplicit);

                foreach (var type in typesDerivedFromLayoutComponentBase)
                {
                    var partialClasses = type.DeclaringSyntaxReferences;

                    if (type.BaseType.Name != "ComponentBase" && type.BaseType.Name != "LayoutBase")
                    {
                        partialClasses = partialClasses.AddRange(type.BaseType.DeclaringSyntaxReferences);
                    }

                    foreach (var partialType in partialClasses)
                    {
                        var syntaxTree = partialType.SyntaxTree;

                        if (syntaxTree != null)
                        {
                            // Looked up by file path, so the replacement targets the tree
                            // currently in DesignCompilation. Declarations whose path is not found
                            // are skipped.
                            var documentSyntaxTree = DesignCompilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == syntaxTree.FilePath);

                            if (documentSyntaxTree != null)
                            {
                                var rewrittenSyntaxTree = DesignTime.RemoveLifeCycleMethods(syntaxTree);

                                if (syntaxTree.FilePath.EndsWith("razor.g.cs"))
                                {
                                    rewrittenSyntaxTree = await DesignTime.InitializeMembers(rewrittenSyntaxTree, DesignCompilation);
                                }

                                DesignCompilation = DesignCompilation.ReplaceSyntaxTree(documentSyntaxTree, rewrittenSyntaxTree);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes only the load context. Caches and engines stay referenced.
        /// </summary>
        public void Dispose()
        {
            LoadContext?.Dispose();
        }

        /// <summary>
        /// For .resx files: swaps the reader and writer type names in the text, reads each entry
        /// with the NetStandard ResXResourceReader, and writes every string-keyed entry into an
        /// in-memory binary resource stream. Any other path is opened directly as a file stream.
        /// </summary>
        static Stream ProvideResourceData(string resourceFullFilename)
        {
            if (resourceFullFilename.EndsWith(".resx", StringComparison.OrdinalIgnoreCase))
            {
                var fileContent = new MemoryStream();
                using (var writer = new ResourceWriter(fileContent))
                {
                    // convert the unsupported `ResXResourceReader` to `System.Resources.NetStandard.ResXResourceReader`
                    var encodedResourceFile = File.ReadAllText(resourceFullFilename);

                    encodedResourceFile = encodedResourceFile.Replace("System.Resources.ResXResourceReader", "System.Resources.NetStandard.ResXResourceReader");
                    encodedResourceFile = encodedResourceFile.Replace("System.Resources.ResXResourceWriter", "System.Resources.NetStandard.ResXResourceWriter");

                    // Applied to each type name the writer records.
                    writer.TypeNameConverter = TypeNameConverter;
                    using (var reader = new System.Resources.NetStandard.ResXResourceReader(new MemoryStream(Encoding.UTF8.GetBytes(encodedResourceFile))))
                    {
                        var enumerator = reader.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            if (enumerator.Key is string key)
                            {
                                writer.AddResource(key, enumerator.Value);
                            }
                        }
                    }
                }
                return new MemoryStream(fileContent.GetBuffer());
            }
            else
            {
                return new FileStream(resourceFullFilename, FileMode.Open);
            }
        }

        private static string TypeNameConverter(Type objectType)
        {
            return objectType.AssemblyQualifiedName.Replace("4.0.0.0", "2.0.0.0");
        }

        /// <summary>
        /// With cache true, a path already open returns its stored text and the source argument is
        /// ignored. Otherwise it uses the given source, or reads the disk when source is null, and
        /// stores the result, overwriting any earlier entry.
        /// </summary>
        public async Task<string> OpenFileAsync(string filePath, string source = null, bool cache = true)
        {
            if(cache && openedFiles.TryGetValue(filePath, out var openedFile)) return openedFile;

            if(source == null)
            {
                source = await File.ReadAllTextAsync(filePath);
            }

            openedFiles[filePath] = source;

            return source;
        }

        public SyntaxTree ParseText(string source)
        {
            return CSharpSyntaxTree.ParseText(source, CSharpParseOptions, "");
        }

        public void CloseFile(string fileName)
        {
            if(openedFiles.ContainsKey(fileName)) openedFiles.Remove(fileName);
        }

        public void UpdateFile(string fileName, string source)
        {
            openedFiles[fileName] = source;
        }

        /// <summary>
        /// Read-through cache: the first read loads from disk and stores the text, and later reads
        /// return the stored text even if the file has since changed on disk.
        /// </summary>
        public string ReadFile(string fileName)
        {
            if(!openedFiles.TryGetValue(fileName, out var source))
            {
                source = File.ReadAllText(fileName);
                openedFiles[fileName] = source;
            }
            return source;
        }

        /// <summary>
        /// Consults only the cache and never reads the disk.
        /// </summary>
        public bool TryReadFile(string fileName, out string source)
        {
            return openedFiles.TryGetValue(fileName, out source);
        }

        /// <summary>
        /// Builds a relative URL from a file path under wwwroot.
        /// </summary>
        private static Image GetImage(string wwwroot, string file)
        {
            var image = new Image();
            var url = file.Replace(wwwroot, "").Replace(Path.DirectorySeparatorChar, '/');
            // Example: wwwroot /p/wwwroot and file /p/wwwroot/img/a.png give "/img/a.png" after
            // the replace, and "img/a.png" once the first character is dropped.
            image.Url = url.Substring(1, url.Length - 1);
            image.FileName = file;
            return image;
        }

        /// <summary>
        /// Returns an empty array when the project has no wwwroot folder. Otherwise it lazily lists
        /// files in every subfolder.
        /// </summary>
        public IEnumerable<Image> GetImages()
        {
            var wwwroot = Path.Join(ProjectPath, "wwwroot");

            if (!Directory.Exists(wwwroot)) return Array.Empty<Image>();

            // The regex is case-sensitive, so a file such as logo.PNG is not listed.
            return Directory
                .EnumerateFiles(wwwroot, "*.*", SearchOption.AllDirectories)
                .Where(file => Regex.IsMatch(file, @"\.(png|jpe?g|svg|gif)$"))
                .Select(file => GetImage(wwwroot, file));
        }
    }
}
