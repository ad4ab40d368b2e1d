/*
 * Holds one template's settings and applies them to a generated project. ApplyDefaults turns raw
 * input into typed, checked parameters. CreateScript stores them in the shared script globals, and
 * InitMatchers builds one glob matcher per rule. Evaluate maps each template file to zero or more
 * output paths through those rules, and ApplyTransformations runs the template's actions against
 * the server and client projects. One ScriptRunner evaluates conditions, collection expressions
 * and interpolated strings against the same globals, so loops that bind parameters affect later
 * evaluations. Code edits keep Roslyn compilations in step with what is written, project files are
 * edited as XML and saved at the end, and every changed path is collected and returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.FileSystemGlobbing;
using Radzen.Design;

namespace Radzen.Server
{
    public class TemplateConfig
    {
        /// <summary>
        /// One Matcher per rule, filled by InitMatchers; while it is empty, Evaluate finds no match
        /// and passes every file name through unchanged.
        /// </summary>
        private readonly Dictionary<Rule, Matcher> matchers = new Dictionary<Rule, Matcher>();
        /// <summary>
        /// Single evaluator for every condition, collection expression and interpolated string in
        /// this instance.
        /// </summary>
        private readonly ScriptRunner scriptRunner = new ScriptRunner();
        /// <summary>
        /// Shared parameter bag: CreateScript replaces its Parameters, and Each loops and
        /// add-property bind extra names into it that later evaluations can see.
        /// </summary>
        private readonly ScriptGlobals globals = new ScriptGlobals();
        /// <summary>
        /// Host path resolved from Open by CreateScript; it stays null until then, so ShouldOpen
        /// returns false for every file.
        /// </summary>
        private string target;

        public IEnumerable<string> Tags { get; set; }
        public IEnumerable<string> Badges { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Open { get; set; }
        public bool Commercial { get; set; }
        /// <summary>
        /// Starts as true unless set otherwise.
        /// </summary>
        public bool Trial { get; set; } = true;
        public string Url { get; set; }
        public string Icon { get; set; }
        public int Order { get; set; }
        public IEnumerable<Transformation> Transformations { get; set; }
        public IEnumerable<TemplateParameterGroup> Groups { get; set; }
        public IEnumerable<Rule> Rules { get; set; }
        /// <summary>
        /// Parameter definitions keyed by name; ApplyDefaults walks every entry and looks each one
        /// up in the input without regard to case.
        /// </summary>
        public IDictionary<string, TemplateParameter> Parameters { get; set; }

        /// <summary>
        /// Builds a new instance with its own empty matchers, runner and globals, so InitMatchers
        /// and CreateScript must run again on the copy. Tags, Rules, Transformations and the other
        /// collections are shared by reference. Parameters gets a new dictionary whose values come
        /// from each parameter's Copy, and the resolved target is carried over.
        /// </summary>
        public TemplateConfig Copy()
        {
            return new TemplateConfig()
            {
                Tags = Tags,
                Badges = Badges,
                Name = Name,
                Description = Description,
                Open = Open,
                Commercial = Commercial,
                Trial = Trial,
                Url = Url,
                Icon = Icon,
                Order = Order,
                Transformations = Transformations,
                Groups = Groups,
                Rules = Rules,
                Parameters = Parameters.ToDictionary(p => p.Key, p => p.Value.Copy()),
                target = target
            };
        }

        /// <summary>
        /// Compares by suffix, so a target of "Pages/Index.razor" matches
        /// "/out/app/Pages/Index.razor"; before CreateScript resolves Open it always returns false.
        /// </summary>
        public bool ShouldOpen(string fileName)
        {
            return target != null && fileName.EndsWith(target);
        }

        /// <summary>
        /// Runs the condition as a script that must yield a bool, using whatever parameters the
        /// globals hold at this moment, including items bound by an enclosing loop.
        /// </summary>
        private bool CheckCondition(string condition)
        {
            return scriptRunner.Evaluate<bool>(condition, globals.ToScriptParameters());
        }

        /// <summary>
        /// Collects navigation entries and hands them, with the main layout's markup, to the
        /// template service; returns the layout path when the file was rewritten and null
        /// otherwise.
        /// </summary>
        private async Task<string> AddToNavigation(Compilation compilation, string directory, TemplateService templateService, ITemplateWriter writer, TransformationAction action)
        {
            var entities = new List<string>();

            if (action.Each != null)
            {
                // The named parameter must hold a sequence of Entity; each item is bound under the
                // Each parameter name before the condition is checked, so the condition can refer
                // to it.
                foreach (Entity e in globals.Parameters[action.Each.Collection] as IEnumerable)
                {
                    bool execute = true;

                    globals.AddParameter(action.Each.Parameter, e);

                    if (action.Condition != null)
                    {
                        execute = CheckCondition(action.Condition);
                    }

                    if (execute)
                    {
                        // Prefers the entity's page name and falls back to its entity set name
                        // when Page is null.
                        entities.Add(e.Page ?? e.EntitySetName);
                    }
                }
            }

            // Template and Value each add one interpolated entry; they are not subject to the
            // action's condition, which here applies only per Each item.
            if (action.Template != null)
            {
                entities.Add(Interpolate(action.Template));
            }

            if (action.Value != null)
            {
                entities.Add(Interpolate(action.Value));
            }

            // The layout name comes from the compilation, and the first .razor file with that name
            // anywhere below the directory is used; with no such file nothing is written.
            var layoutName = compilation.FindMainLayout();

            var filePath = Directory.GetFiles(directory, $"{layoutName}.razor", SearchOption.AllDirectories).FirstOrDefault();

            if (filePath != null)
            {
                var existingContent = await File.ReadAllTextAsync(filePath);
                var content = templateService.AddToNavigation(filePath, existingContent, entities);
                // Writing only on a real change keeps the returned path, and so the updated-files
                // list, free of untouched layouts.
                if (content != existingContent)
                {
                    await writer.WriteFileAsync(filePath, content, true);
                    return filePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts code into the startup's configuration at the point chosen by the selector, adds
        /// any interpolated imports, and returns the compilation with the new tree so later actions
        /// build on it.
        /// </summary>
        private async Task<Compilation> AddService(Compilation compilation, ITemplateWriter writer, string code, string selector, IEnumerable<string> namespaces, IList<string> updatedFiles)
        {
            var startup = compilation.FindStartup();

            if (startup == null)
            {
                // Every startup-editing action needs a startup tree; without one the whole
                // transformation run stops with this exception.
                throw new ApplicationException("Cannot find the startup of the application.");
            }

            var model = compilation.GetSemanticModel(startup);
            // The semantic model comes from the current compilation, so it reflects earlier
            // actions' edits to the same tree.
            var newSyntaxTree = startup.AddConfigure(model, code, selector);

            if (namespaces != null)
            {
                foreach (var @namespace in namespaces)
                {
                    newSyntaxTree = newSyntaxTree.AddImport(Interpolate(@namespace));
                }
            }
            // SyntaxTree is compared by reference, so the file is written and listed only when an
            // edit produced a new tree object.
            if (newSyntaxTree != startup)
            {
                // Swapping the tree keeps the compilation in step with the disk, so the next
                // action that finds the startup sees this edit.
                compilation = compilation.ReplaceSyntaxTree(startup, newSyntaxTree);
                await writer.WriteFileAsync(newSyntaxTree.FilePath, newSyntaxTree.ToString(), true);
                updatedFiles.Add(newSyntaxTree.FilePath);
            }
            return compilation;
        }

        /// <summary>
        /// Removes the given code from the startup tree and writes the file when that produced a
        /// new tree; a missing startup throws as in AddService.
        /// </summary>
        private async Task<Compilation> DeleteService(Compilation compilation, ITemplateWriter writer, string code, IList<string> updatedFiles)
        {
            var startup = compilation.FindStartup();

            if (startup == null)
            {
                throw new ApplicationException("Cannot find the startup of the application.");
            }

            var newSyntaxTree = startup.DeleteCode(code);
            if (newSyntaxTree != startup)
            {
                compilation = compilation.ReplaceSyntaxTree(startup, newSyntaxTree);
                await writer.WriteFileAsync(newSyntaxTree.FilePath, newSyntaxTree.ToString(), true);
                updatedFiles.Add(newSyntaxTree.FilePath);
            }
            return compilation;
        }

        /// <summary>
        /// Removes the code from every matched file that is part of the compilation; files matched
        /// on disk but absent from it are skipped.
        /// </summary>
        private async Task<Compilation> DeleteCode(Compilation compilation, TransformationAction action, Project project, ITemplateWriter writer, string code, IList<string> updatedFiles)
        {
            // Patterns are added as written, without interpolation, unlike GetMatcher.
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);

            // Matching is rooted at the project's folder, so include patterns are relative to the
            // project file.
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var file in files)
            {
                // Paths must match the syntax tree's FilePath exactly for the file to be edited.
                var currentSyntaxTree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == file);

                if (currentSyntaxTree != null)
                {
                    var newSyntaxTree = currentSyntaxTree.DeleteCode(code);

                    if (currentSyntaxTree != newSyntaxTree)
                    {
                        compilation = compilation.ReplaceSyntaxTree(currentSyntaxTree, newSyntaxTree);
                        await writer.WriteFileAsync(file, newSyntaxTree.ToString(), true);
                        updatedFiles.Add(file);
                    }
                }
            }

            return compilation;
        }

        /// <summary>
        /// Replaces action.Value with action.To, both taken literally, in each matched file that
        /// belongs to the compilation, updating the compilation as it goes.
        /// </summary>
        private async Task<Compilation> ReplaceCode(Compilation compilation, TransformationAction action, Project project, ITemplateWriter writer, IList<string> updatedFiles)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);

            var files = matcher.GetResultsInFullPath(directory);

            foreach (var file in files)
            {
                var currentSyntaxTree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == file);

                if (currentSyntaxTree != null)
                {
                    var newSyntaxTree = currentSyntaxTree.ReplaceCode(action.Value, action.To);

                    if (currentSyntaxTree != newSyntaxTree)
                    {
                        compilation = compilation.ReplaceSyntaxTree(currentSyntaxTree, newSyntaxTree);
                        await writer.WriteFileAsync(file, newSyntaxTree.ToString(), true);
                        updatedFiles.Add(file);
                    }
                }
            }

            return compilation;
        }

        /// <summary>
        /// Adds a use call to the startup between the given before and after anchors, adds
        /// interpolated imports, and writes the startup when the tree changed.
        /// </summary>
        private async Task<Compilation> UseService(Compilation compilation, ITemplateWriter writer, string code, string before, string after, IEnumerable<string> namespaces, IList<string> updatedFiles)
        {
            var startup = compilation.FindStartup();

            if (startup == null)
            {
                throw new ApplicationException("Cannot find the startup of the application.");
            }

            var model = compilation.GetSemanticModel(startup);
            var newSyntaxTree = startup.AddUse(model, code, before, after);

            if (namespaces != null)
            {
                foreach (var @namespace in namespaces)
                {
                    newSyntaxTree = newSyntaxTree.AddImport(Interpolate(@namespace));
                }
            }

            if (newSyntaxTree != startup)
            {
                compilation = compilation.ReplaceSyntaxTree(startup, newSyntaxTree);
                await writer.WriteFileAsync(newSyntaxTree.FilePath, newSyntaxTree.ToString(), true);
                updatedFiles.Add(newSyntaxTree.FilePath);
            }
            return compilation;
        }

        /// <summary>
        /// Inserts code into the client startup ahead of the run call and adds any imports.
        /// </summary>
        private async Task<Compilation> AddStartupCode(Compilation compilation, ITemplateWriter writer, string code, IEnumerable<string> namespaces, IList<string> updatedFiles)
        {
            var startup = compilation.FindStartup();

            if (startup == null)
            {
                throw new ApplicationException("Cannot find the startup of the application.");
            }

            // First tries to place the code before "await host.RunAsync();"; if that anchor is
            // absent the returned tree is the same object and the fallback runs.
            var newSyntaxTree = startup.AddCode(code, "await host.RunAsync();");
            if (newSyntaxTree == startup)
            {
                // Fallback splits a one-line run into a host variable, so "await
                // builder.Build().RunAsync();" becomes "var host = builder.Build();", then the
                // code, then "await host.RunAsync();". A later call then finds the anchor and
                // takes the first path.
                newSyntaxTree = startup.ReplaceCode("await builder.Build().RunAsync();", "var host = builder.Build();\n" + code + "\nawait host.RunAsync();");
            }

            if (namespaces != null)
            {
                foreach (var @namespace in namespaces)
                {
                    newSyntaxTree = newSyntaxTree.AddImport(Interpolate(@namespace));
                }
            }
            if (newSyntaxTree != startup)
            {
                compilation = compilation.ReplaceSyntaxTree(startup, newSyntaxTree);
                await writer.WriteFileAsync(newSyntaxTree.FilePath, newSyntaxTree.ToString(), true);
                updatedFiles.Add(newSyntaxTree.FilePath);
            }
            return compilation;
        }

        /// <summary>
        /// Value wins when both are set: it is interpolated directly. Otherwise the Template path,
        /// resolved against the template source folder, is rendered with the current parameters.
        /// </summary>
        private async Task<string> GetActionContent(TransformationAction action, TemplateService templateService, string source)
        {
            return action.Value != null ? Interpolate(action.Value) :
                                   await templateService.RenderPartialAsync(templateService.ResolvePath(source, action.Template.AsHostPath()), globals.Parameters);
        }

        /// <summary>
        /// Runs every transformation whose condition holds, in order, and within it every action in
        /// order, dispatching on action.Type. Server and client compilations are threaded through
        /// the actions so each sees earlier edits. Project files are edited in memory and saved
        /// once at the end. Returns every path written, possibly with repeats.
        /// </summary>
        public async Task<IEnumerable<string>> ApplyTransformations(string source, string dest, Project serverProject, Project clientProject, ITemplateWriter writer, TemplateService templateService, ProjectServer server, ProjectServer client)
        {
            // Either project may be null; each action below checks for or falls back to whichever
            // project it needs.
            var serverCompilation = serverProject != null ? await serverProject.GetCompilationAsync() : null;
            var clientCompilation = clientProject != null ? await clientProject.GetCompilationAsync() : null;
            var directory = serverProject != null ? Path.GetDirectoryName(serverProject.FilePath) : null;
            // Project files are loaded as XML once, and only the change flags decide whether they
            // are saved after all actions ran.
            var serverProjectDocument = serverProject != null ? XDocument.Load(serverProject.FilePath) : null;
            var serverProjectChanged = false;
            var clientProjectDocument = clientProject != null ? XDocument.Load(clientProject.FilePath) : null;
            var clientProjectChanged = false;
            var updatedFiles = new List<string>();

            foreach (var transformation in Transformations)
            {
                if (transformation.Condition == null || CheckCondition(transformation.Condition))
                {
                    if (transformation.Actions != null)
                    {
                        foreach (TransformationAction action in transformation.Actions)
                        {
                            // Navigation is handled before the action-level condition gate below;
                            // AddToNavigation applies that condition only to the items of Each.
                            if (action.Type == "navigation")
                            {
                                var filePath = await AddToNavigation(serverCompilation, directory, templateService, writer, action);
                                if (filePath != null)
                                {
                                    updatedFiles.Add(filePath);
                                }
                            }

                            if (action.Condition == null || CheckCondition(action.Condition))
                            {
                                // A config action requires Template to be set, although
                                // GetActionContent would still prefer Value when both are present.
                                if (action.Type == "config" && action.Template != null)
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    var files = await AddToSettings(serverProject, writer, content, action.Overwrite);
                                    updatedFiles.AddRange(files);
                                }

                                if (action.Type == "component" && action.Template != null)
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    // Component edits go to the client when there is one,
                                    // otherwise to the server.
                                    await Component(client ?? server, writer, action, content, updatedFiles);
                                }

                                if (action.Type == "include-script")
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    await IncludeScript(clientProject ?? serverProject, writer, content, updatedFiles);
                                }

                                if (action.Type == "add-service")
                                {
                                    if (action.Value != null || action.Template != null)
                                    {
                                        var content = await GetActionContent(action, templateService, source);
                                        var selector = Interpolate(action.Selector);
                                        // Services are added only to the server startup; the
                                        // selector is interpolated before use.
                                        serverCompilation = await AddService(serverCompilation, writer, content, selector, action.Namespaces, updatedFiles);
                                    }
                                }

                                if (action.Type == "delete-service")
                                {
                                    if (action.Value != null || action.Template != null)
                                    {
                                        var content = await GetActionContent(action, templateService, source);
                                        serverCompilation = await DeleteService(serverCompilation, writer, content, updatedFiles);
                                    }
                                }

                                if (action.Type == "delete-code")
                                {
                                    if (action.Value != null || action.Template != null)
                                    {
                                        var content = await GetActionContent(action, templateService, source);

                                        // Code deletion runs against both projects, each with its
                                        // own compilation and project folder.
                                        if (clientCompilation != null)
                                        {
                                            clientCompilation = await DeleteCode(clientCompilation, action, clientProject, writer, content, updatedFiles);
                                        }

                                        if (serverCompilation != null)
                                        {
                                            serverCompilation = await DeleteCode(serverCompilation, action, serverProject, writer, content, updatedFiles);
                                        }
                                    }
                                }

                                if (action.Type == "replace-code")
                                {
                                    // Replacement requires Value, the text to find; To is the text
                                    // put in its place.
                                    if (action.Value != null)
                                    {
                                        if (clientCompilation != null)
                                        {
                                            clientCompilation = await ReplaceCode(clientCompilation, action, clientProject, writer, updatedFiles);
                                        }

                                        if (serverCompilation != null)
                                        {
                                            serverCompilation = await ReplaceCode(serverCompilation, action, serverProject, writer, updatedFiles);
                                        }
                                    }
                                }

                                if (action.Type == "authorize")
                                {
                                    await AddAuthorize(action, clientProject ?? serverProject, templateService, updatedFiles);
                                }

                                if (action.Type == "insert-markup")
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    await InsertMarkup(action, content, clientProject ?? serverProject, templateService, updatedFiles);
                                }

                                if (action.Type == "append-markup")
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    await AppendMarkup(action, content, clientProject ?? serverProject, templateService, updatedFiles);
                                }

                                if (action.Type == "insert")
                                {
                                    var content = await GetActionContent(action, templateService, source);
                                    await InsertText(action, content, clientProject ?? serverProject, templateService, updatedFiles);
                                }

                                if (action.Type == "add-property")
                                {
                                    // Content is built per file: FileName is bound while rendering
                                    // and removed in the finally block, so later actions never see
                                    // a stale file name.
                                    async Task<string> content(string fileName)
                                    {
                                        try
                                        {
                                            globals.AddParameter("FileName", fileName);
                                            return await GetActionContent(action, templateService, source);
                                        }
                                        finally
                                        {
                                            globals.RemoveParameter("FileName");
                                        }
                                    }

                                    // The interpolated name is stored back on the action, so both
                                    // AddProperty calls get the resolved name.
                                    action.Name = Interpolate(action.Name);

                                    if (clientCompilation != null)
                                    {
                                        clientCompilation = await AddProperty(clientCompilation, action, content, clientProject, updatedFiles, client);
                                    }

                                    if (serverCompilation != null)
                                    {
                                        serverCompilation = await AddProperty(serverCompilation, action, content, serverProject, updatedFiles, server);
                                    }
                                }

                                if (action.Type == "inject-property")
                                {
                                    async Task<string> content(string fileName)
                                    {
                                        try
                                        {
                                            globals.AddParameter("FileName", fileName);
                                            return await GetActionContent(action, templateService, source);
                                        }
                                        finally
                                        {
                                            globals.RemoveParameter("FileName");
                                        }
                                    }

                                    // Property injection targets a single project, preferring the
                                    // client and its ProjectServer.
                                    await InjectProperty(action, content, clientProject ?? serverProject, updatedFiles, client ?? server);
                                }

                                if (action.Type == "add-method")
                                {
                                    var content = await GetActionContent(action, templateService, source);

                                    if (clientCompilation != null)
                                    {
                                        // Both compilations are edited, and both calls resolve
                                        // their file patterns against the client project's folder
                                        // when a client exists.
                                        clientCompilation = await AddMethod(clientCompilation, action, content, clientProject ?? serverProject, updatedFiles, client ?? server);
                                    }

                                    if (serverCompilation != null)
                                    {
                                        serverCompilation = await AddMethod(serverCompilation, action, content, clientProject ?? serverProject, updatedFiles, client ?? server);
                                    }
                                }

                                if (action.Type == "update-method")
                                {
                                    var content = await GetActionContent(action, templateService, source);

                                    if (clientCompilation != null)
                                    {
                                        clientCompilation = await UpdateMethod(clientCompilation, action, content, clientProject ?? serverProject, updatedFiles, client ?? server);
                                    }

                                    if (serverCompilation != null)
                                    {
                                        serverCompilation = await UpdateMethod(serverCompilation, action, content, clientProject ?? serverProject, updatedFiles, client ?? server);
                                    }
                                }

                                if (action.Type == "copy")
                                {
                                    // Copy reads from the template source folder and writes below
                                    // the destination folder.
                                    Copy(action, updatedFiles, writer, source, dest);
                                }

                                if (action.Type == "use-service")
                                {
                                    if (action.Value != null || action.Template != null)
                                    {
                                        var content = await GetActionContent(action, templateService, source);
                                        // Like add-service, this edits only the server startup.
                                        serverCompilation = await UseService(serverCompilation, writer, content, action.Before, action.After, action.Namespaces, updatedFiles);
                                    }
                                }

                                if (action.Type == "add-wasm-startup-code")
                                {
                                    // Without a client project there is no client startup, so the
                                    // action is skipped, as add-wasm-service does.
                                    if ((action.Value != null || action.Template != null) && clientCompilation != null)
                                    {
                                        var content = await GetActionContent(action, templateService, source);
                                        // The rebuilt client compilation is kept so later client
                                        // actions see the new startup code.
                                        clientCompilation = await AddStartupCode(clientCompilation, writer, content, action.Namespaces, updatedFiles);
                                    }
                                }

                                if (action.Type == "add-wasm-service")
                                {
                                    if (action.Value != null || action.Template != null)
                                    {
                                        if (clientCompilation != null)
                                        {
                                            var content = await GetActionContent(action, templateService, source);
                                            // The selector is null here, so the insertion point is
                                            // left to AddConfigure's default.
                                            clientCompilation = await AddService(clientCompilation, writer, content, null, action.Namespaces, updatedFiles);
                                        }
                                    }
                                }

                                if (action.Type == "reference" && action.Packages != null && serverProjectDocument != null)
                                {
                                    // Flags are OR-ed so a later action that changes nothing
                                    // cannot clear an earlier change.
                                    serverProjectChanged |= AddReference(serverProjectDocument, action);
                                }

                                if (action.Type == "wasm-reference" && action.Packages != null && clientProjectDocument != null)
                                {
                                    clientProjectChanged |= AddReference(clientProjectDocument, action);
                                }

                                if (action.Type == "enable-wasm-localization" && clientProjectDocument != null)
                                {
                                    clientProjectChanged |= EnableWasmLocalization(clientProjectDocument);
                                }
                            }
                        }
                    }
                }
            }

            // Each project file is written at most once per run, after every action has edited its
            // XML.
            if (serverProjectChanged)
            {
                await writer.WriteFileAsync(serverProject.FilePath, serverProjectDocument.ToString(), true);
                updatedFiles.Add(serverProject.FilePath);
            }

            if (clientProjectChanged)
            {
                await writer.WriteFileAsync(clientProject.FilePath, clientProjectDocument.ToString(), true);
                updatedFiles.Add(clientProject.FilePath);
            }

            return updatedFiles;
        }

        /// <summary>
        /// Adds a script tag for the given src to the host page right after the Blazor bundle
        /// script, unless a script with that exact src is already there.
        /// </summary>
        private async Task IncludeScript(Project project, ITemplateWriter writer, string code, List<string> updatedFiles)
        {
            var projectDirectory = Path.GetDirectoryName(project.FilePath);
            // The host page is whichever of the three candidates ProjectServer.Probe returns; the
            // File.Exists check below guards against none existing.
            var path = ProjectServer.Probe(
                Path.Combine(projectDirectory, "Pages", "_Layout.cshtml"),
                Path.Combine(projectDirectory, "Pages", "_Host.cshtml"),
                Path.Combine(projectDirectory, "wwwroot", "index.html"));

            if (File.Exists(path))
            {
                var content = await File.ReadAllTextAsync(path);
                // Captures each script tag's src value; matching ignores case and stops at the
                // first closing quote.
                var hrefs = Regex.Matches(content, @"<script.*?src=""(.*?)"".*?>", RegexOptions.IgnoreCase);

                if (!hrefs.Any(href => { return href.Groups[1].Value == code; }))
                {
                    // The tag is inserted after the first script whose src contains "blazor.";
                    // without such a script the page is left unchanged.
                    var blazorBundle = hrefs.FirstOrDefault(href => href.Groups[1].Value.Contains("blazor."));

                    if (blazorBundle != null)
                    {
                        // The insertion point is the end of the matched tag. The indentation
                        // argument is its offset divided by 4, so a match at offset 40 gives 10.
                        var insertPosition = blazorBundle.Index + blazorBundle.Length;
                        var indentation = blazorBundle.Index / 4;

                        content = content.Insert(insertPosition, Radzen.Design.Template.Indent($"<script src=\"{code}\"></script>", indentation));
                        await writer.WriteFileAsync(path, content, true);
                        updatedFiles.Add(path);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a span in each matched file with the rendered component. The span is found by
        /// line, column and length, each given as an interpolated string.
        /// </summary>
        private async Task Component(ProjectServer project, ITemplateWriter writer, TransformationAction action, string content, IList<string> updatedFiles)
        {
            // Convert.ToInt32 turns a null string into 0, so a missing column, line or length
            // counts as zero.
            var column = Convert.ToInt32(Interpolate(action.Column));
            var line = Convert.ToInt32(Interpolate(action.Line));
            var length = Convert.ToInt32(Interpolate(action.Length));
            // Files are resolved with the interpolated, condition-aware matcher against the
            // ProjectServer's project path.
            var files = GetMatcher(action).GetResultsInFullPath(project.Context.ProjectPath);

            foreach (var filePath in files)
            {
                var source = await project.OpenFileAsync(filePath, true);
                var start = 0;
                var lineNumber = 0;

                foreach (var c in source)
                {
                    // When line is 0 the loop stops before the first character, so start is 0.
                    // For later lines start lands one past the newline.
                    if (line == lineNumber)
                    {
                        break;
                    }

                    start++;

                    if (c == '\n')
                    {
                        lineNumber++;
                    }
                }

                var index = start + column;

                // The indentation argument is column / 4, for example 2 for column 8. The first
                // column characters of the indented text are dropped, since the insertion point is
                // already that far into the line.
                source = source.Remove(index, length).Insert(index, Radzen.Design.Template.Indent(content, column / 4).Substring(column));
                await writer.WriteFileAsync(filePath, source, true);
                updatedFiles.Add(filePath);
            }
        }

        /// <summary>
        /// Copies each file matched under the template folder into dest/To.
        /// </summary>
        private void Copy(TransformationAction action, List<string> updatedFiles, ITemplateWriter writer, string directory, string dest)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var sourceFiles = matcher.GetResultsInFullPath(directory);

            foreach (var sourceFile in sourceFiles)
            {
                // Only the file name is kept, so matches from different subfolders land in one
                // folder and same-named files overwrite each other.
                var destFile = Path.Combine(dest, action.To, Path.GetFileName(sourceFile));

                // Any path containing "DS_Store" is skipped and never reported.
                if (!destFile.Contains("DS_Store"))
                {
                    writer.CopyFile(sourceFile, destFile, true);
                    updatedFiles.Add(destFile);
                }
            }
        }

        /// <summary>
        /// Injects a property into each matched file, using content built for that file. Changed
        /// files are written straight to disk rather than through the writer, and no compilation is
        /// updated.
        /// </summary>
        private async Task InjectProperty(TransformationAction action, Func<string, Task<string>> content, Project project, List<string> updatedFiles, ProjectServer projectServer)
        {
            var matcher = GetMatcher(action);
            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var file in files)
            {
                var source = await File.ReadAllTextAsync(file);
                var modified = false;
                // The content callback binds FileName for this file while the template renders, so
                // the same template can produce different text per file.
                var replacement = await MemberInserter.InjectProperty(projectServer, file, source, action.Name, await content(file));

                if (source != replacement)
                {
                    modified = true;
                }

                if (modified)
                {
                    await File.WriteAllTextAsync(file, replacement);
                    updatedFiles.Add(file);
                }
            }
        }

        /// <summary>
        /// Adds the requested imports and then the property to each matched file. Changed files are
        /// written to disk and the compilation is updated so later actions see the new text.
        /// </summary>
        private async Task<Compilation> AddProperty(Compilation compilation, TransformationAction action, Func<string, Task<string>> content, Project project, List<string> updatedFiles, ProjectServer projectServer)
        {
            var matcher = GetMatcher(action);
            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var file in files)
            {
                var source = await File.ReadAllTextAsync(file);
                var modified = false;

                if (action.Namespaces != null)
                {
                    // The file is parsed separately from the compilation so imports can be added
                    // before the property text is generated.
                    var newSyntaxTree = projectServer.Context.ParseText(source);
                    var currentSyntaxTree = newSyntaxTree;

                    foreach (var @namespace in action.Namespaces)
                    {
                        newSyntaxTree = newSyntaxTree.AddImport(Interpolate(@namespace));
                    }
                    // The reference check shows whether any import was actually added; only then
                    // is the source replaced with the rewritten tree.
                    if (newSyntaxTree != currentSyntaxTree)
                    {
                        modified = true;
                        source = newSyntaxTree.ToString();
                    }
                }

                // Runs on the source with the new imports, so a file counts as modified when
                // either step changed it.
                var replacement = await MemberInserter.InsertProperty(projectServer, file, source, action.Name, await content(file));

                if (source != replacement)
                {
                    modified = true;
                }

                if (modified)
                {
                    // Files outside the compilation are still written; only the in-memory trees of
                    // compiled files are refreshed.
                    var currentSyntaxTree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == file);

                    if (currentSyntaxTree != null)
                    {
                        var newSyntaxTree = currentSyntaxTree.WithChangedText(Microsoft.CodeAnalysis.Text.SourceText.From(replacement));
                        compilation = compilation.ReplaceSyntaxTree(currentSyntaxTree, newSyntaxTree);
                    }

                    await File.WriteAllTextAsync(file, replacement);
                    updatedFiles.Add(file);
                }
            }

            return compilation;
        }

        /// <summary>
        /// Inserts a named method into each matched file and keeps the compilation in step for
        /// files it contains. Patterns are added as written, and the name is used without
        /// interpolation.
        /// </summary>
        private async Task<Compilation> AddMethod(Compilation compilation, TransformationAction action, string content, Project project, List<string> updatedFiles, ProjectServer projectServer)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var file in files)
            {
                var source = await File.ReadAllTextAsync(file);
                // The content is rendered once before the loop, so every matched file receives the
                // same method text.
                var replacement = await MemberInserter.InsertMethod(projectServer, file, source, action.Name, content);

                if (source != replacement)
                {
                    var currentSyntaxTree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == file);

                    if (currentSyntaxTree != null)
                    {
                        var newSyntaxTree = currentSyntaxTree.WithChangedText(Microsoft.CodeAnalysis.Text.SourceText.From(replacement));
                        compilation = compilation.ReplaceSyntaxTree(currentSyntaxTree, newSyntaxTree);
                    }

                    await File.WriteAllTextAsync(file, replacement);
                    updatedFiles.Add(file);
                }
            }

            return compilation;
        }

        /// <summary>
        /// Builds a matcher whose patterns are interpolated. Entries from Files are added only when
        /// their condition holds now, which lets one action target different files depending on
        /// parameters.
        /// </summary>
        private Matcher GetMatcher(TransformationAction action)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                foreach (var item in action.Include)
                {
                    matcher.AddInclude(Interpolate(item));
                }
            }

            if (action.Exclude != null)
            {
                foreach (var item in action.Exclude)
                {
                    matcher.AddExclude(Interpolate(item));
                }
            }

            if (action.Files != null)
            {
                foreach (Files files in action.Files)
                {
                    if (files.Condition == null || CheckCondition(files.Condition))
                    {
                        if (files.Include != null)
                        {
                            foreach (var item in files.Include)
                            {
                                matcher.AddInclude(Interpolate(item));
                            }
                        }

                        if (files.Exclude != null)
                        {
                            foreach (var item in files.Exclude)
                            {
                                matcher.AddExclude(Interpolate(item));
                            }
                        }
                    }
                }
            }
            return matcher;
        }

        /// <summary>
        /// Replaces a named method in each matched file. Files come from the interpolating matcher,
        /// and the name is interpolated for each file.
        /// </summary>
        private async Task<Compilation> UpdateMethod(Compilation compilation, TransformationAction action, string content, Project project, List<string> updatedFiles, ProjectServer projectServer)
        {
            // Paths are resolved against the folder of the project that was passed in.
            var files = GetMatcher(action).GetResultsInFullPath(Path.GetDirectoryName(project.FilePath));

            foreach (var file in files)
            {
                var source = await File.ReadAllTextAsync(file);
                var name = Interpolate(action.Name);
                var replacement = await MemberInserter.UpdateMethod(projectServer, file, source, name, content);

                if (source != replacement)
                {
                    var currentSyntaxTree = compilation.SyntaxTrees.FirstOrDefault(t => t.FilePath == file);

                    if (currentSyntaxTree != null)
                    {
                        var newSyntaxTree = currentSyntaxTree.WithChangedText(Microsoft.CodeAnalysis.Text.SourceText.From(replacement));
                        compilation = compilation.ReplaceSyntaxTree(currentSyntaxTree, newSyntaxTree);
                    }

                    await File.WriteAllTextAsync(file, replacement);
                    updatedFiles.Add(file);
                }
            }

            return compilation;
        }

        /// <summary>
        /// Inserts markup at the selector's target in each matched file and rewrites only the files
        /// whose text changed.
        /// </summary>
        private async Task InsertMarkup(TransformationAction action, string content, Project project, TemplateService templateService, List<string> updatedFiles)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var path in files)
            {
                var source = await File.ReadAllTextAsync(path);
                var replacement = templateService.InsertMarkup(path, source, action.Selector, content);

                if (source != replacement)
                {
                    await File.WriteAllTextAsync(path, replacement);
                    updatedFiles.Add(path);
                }
            }
        }

        /// <summary>
        /// Like InsertMarkup, but uses the template service's append operation at the selector.
        /// </summary>
        private async Task AppendMarkup(TransformationAction action, string content, Project project, TemplateService templateService, List<string> updatedFiles)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var path in files)
            {
                var source = await File.ReadAllTextAsync(path);
                var replacement = templateService.AppendMarkup(path, source, action.Selector, content);

                if (source != replacement)
                {
                    await File.WriteAllTextAsync(path, replacement);
                    updatedFiles.Add(path);
                }
            }
        }

        /// <summary>
        /// Inserts the content through the template service with no selector; only files whose text
        /// changed are rewritten and listed.
        /// </summary>
        private async Task InsertText(TransformationAction action, string content, Project project, TemplateService templateService, List<string> updatedFiles)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var path in files)
            {
                var source = await File.ReadAllTextAsync(path);
                var replacement = templateService.InsertText(source, content);

                if (source != replacement)
                {
                    await File.WriteAllTextAsync(path, replacement);
                    updatedFiles.Add(path);
                }
            }
        }

        /// <summary>
        /// Runs each matched file through the template service's authorize rewrite and writes the
        /// files it changed; it touches no instance state, hence static.
        /// </summary>
        private static async Task AddAuthorize(TransformationAction action, Project project, TemplateService templateService, List<string> updatedFiles)
        {
            var matcher = new Matcher();

            if (action.Include != null)
            {
                matcher.AddIncludePatterns(action.Include);
            }

            if (action.Exclude != null)
            {
                matcher.AddExcludePatterns(action.Exclude);
            }

            var directory = Path.GetDirectoryName(project.FilePath);
            var files = matcher.GetResultsInFullPath(directory);

            foreach (var path in files)
            {
                var source = await File.ReadAllTextAsync(path);
                var replacement = templateService.AddAuthorize(source);

                if (source != replacement)
                {
                    await File.WriteAllTextAsync(path, replacement);
                    updatedFiles.Add(path);
                }
            }
        }

        /// <summary>
        /// Adds or upgrades package references in a project file held in memory and reports whether
        /// the XML changed.
        /// </summary>
        private static bool AddReference(XDocument xml, TransformationAction action)
        {
            var modified = false;
            // New references go into the first ItemGroup that already has a PackageReference; if
            // none exists, an empty ItemGroup is appended to the root.
            var itemGroup = xml.Descendants("ItemGroup").FirstOrDefault(itemGroup => itemGroup.Descendants("PackageReference").Any());

            if (itemGroup == null)
            {
                itemGroup = new XElement("ItemGroup");
                xml.Root.Add(itemGroup);
            }

            foreach (Package package in action.Packages)
            {
                // An existing reference is searched for across the whole document, not just the
                // chosen ItemGroup.
                var reference = xml.Descendants("PackageReference").FirstOrDefault(p => p.Attribute("Include")?.Value == package.Name);

                if (reference != null)
                {
                    var currentVersion = reference.Attribute("Version")?.Value;
                    // A reference is only upgraded, never downgraded: "1.2.0" becomes "1.10.0"
                    // because Version compares numerically. It stays unchanged when either version
                    // fails to parse or the Version attribute is missing.
                    if (currentVersion != null && Version.TryParse(currentVersion, out var currentVersionValue) && Version.TryParse(package.Version, out var newVersionValue) && currentVersionValue.CompareTo(newVersionValue) < 0)
                    {
                        reference.Attribute("Version").Value = package.Version;
                        modified = true;
                    }
                }
                else
                {
                    // A package not referenced yet is added with both its name and version.
                    var child = new XElement("PackageReference");

                    child.Add(new XAttribute("Include", package.Name));
                    child.Add(new XAttribute("Version", package.Version));
                    itemGroup.Add(child);
                    modified = true;
                }
            }

            return modified;
        }

        /// <summary>
        /// Turns on loading of all globalization data in a WebAssembly project unless the property
        /// already exists; an existing element is left as it is, whatever its value.
        /// </summary>
        private static bool EnableWasmLocalization(XDocument xml)
        {
            var modified = false;
            var reference = xml.Descendants("BlazorWebAssemblyLoadAllGlobalizationData").FirstOrDefault();

            if (reference == null)
            {
                // The property goes into a new PropertyGroup appended to the root, not into an
                // existing group.
                var propertyGroup = new XElement("PropertyGroup");

                reference = new XElement("BlazorWebAssemblyLoadAllGlobalizationData");

                reference.Value = "true";

                propertyGroup.Add(reference);

                xml.Root.Add(propertyGroup);

                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Merges a JSON settings fragment into every appsettings*.json beside the project and
        /// returns each changed file once.
        /// </summary>
        private async Task<IEnumerable<string>> AddToSettings(Project project, ITemplateWriter writer, string code, bool overwrite)
        {
            // Comments and trailing commas in existing files are tolerated on read, and output is
            // indented with relaxed escaping.
            var options = new JsonSerializerOptions()
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                AllowTrailingCommas = true,
                WriteIndented = true
            };

            options.Converters.Add(new JsonStringEnumConverter());

            var appsettingsFiles = Directory.GetFileSystemEntries(Path.GetDirectoryName(project.FilePath), "appsettings*.json");
            var updatedFiles = new List<string>();

            // The fragment is parsed once; each top-level key is merged on its own.
            var newSettings = JsonSerializer.Deserialize<IDictionary<string, object>>(code, options);

            foreach (var appsettingsFile in appsettingsFiles)
            {
                var existing = await File.ReadAllTextAsync(appsettingsFile);
                var existingSettings = JsonSerializer.Deserialize<IDictionary<string, object>>(existing, options);

                foreach (var kvp in newSettings)
                {
                    var updated = false;
                    var existingConfig = new Dictionary<string, object>();
                    // In Development files, keys that already exist are overwritten during the
                    // merge instead of kept.
                    var force = appsettingsFile.EndsWith(".Development.json");

                    if (existingSettings.TryGetValue(kvp.Key, out var value))
                    {
                        if (value is JsonElement)
                        {
                            var element = (JsonElement)value;

                            // With overwrite, the whole existing section is replaced by the new
                            // one.
                            if (overwrite)
                            {
                                existingSettings[kvp.Key] = kvp.Value;
                                updated = true;
                            }
                            else
                            {
                                // Without overwrite the existing value must be a JSON object,
                                // since it is read as a dictionary to merge one level deep.
                                existingConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(element, options);

                                if (kvp.Value is JsonElement)
                                {
                                    var newElement = (JsonElement)kvp.Value;
                                    var newConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(newElement, options);

                                    foreach (var newEntry in newConfig)
                                    {
                                        // Example: existing Logging {"Level":"Info"} and new
                                        // Logging {"Level":"Debug","X":1}. appsettings.json gains
                                        // only X, while appsettings.Development.json also gets
                                        // Level set to Debug.
                                        if (!existingConfig.ContainsKey(newEntry.Key) || force)
                                        {
                                            existingConfig[newEntry.Key] = newEntry.Value;
                                            updated = true;
                                        }
                                    }
                                }
                                else if (force)
                                {
                                    existingConfig[kvp.Key] = kvp.Value;
                                    updated = true;
                                }

                                // The merged section is stored back even when nothing changed, but
                                // the file is written only if updated is set.
                                existingSettings[kvp.Key] = existingConfig;
                            }
                        }
                    }
                    else
                    {
                        // Top-level keys the file lacks are always added, whether or not overwrite
                        // is set.
                        existingSettings.Add(kvp.Key, kvp.Value);

                        updated = true;
                    }

                    // The file is rewritten after each changed key, which can repeat paths in
                    // updatedFiles; Distinct removes the repeats.
                    if (updated)
                    {
                        updatedFiles.Add(appsettingsFile);
                        await writer.WriteFileAsync(appsettingsFile, JsonSerializer.Serialize(existingSettings, options), true);
                    }
                }
            }

            return updatedFiles.Distinct();
        }

        /// <summary>
        /// Produces a value for every declared parameter from the input, matching names without
        /// regard to case. Missing values take defaults, JSON values become typed objects, and
        /// invalid or missing required values throw ArgumentException.
        /// </summary>
        public IDictionary<string, object> ApplyDefaults(IDictionary<string, object> input)
        {
            var settings = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            // Keys differing only by case collide here, and Add throws for such a duplicate.
            var caseInsensitiveInput = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var item in input)
            {
                caseInsensitiveInput.Add(item.Key, item.Value);
            }

            foreach (var parameter in Parameters)
            {
                object value;
                var config = parameter.Value;

                // Defaults apply only to absent keys and skip the Values check below.
                if (!caseInsensitiveInput.TryGetValue(parameter.Key, out value))
                {
                    value = config.Default;
                }
                else
                {
                    if (value is JsonElement)
                    {
                        var element = (JsonElement)value;
                        var options = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };

                        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
                        options.Converters.Add(new SymbolConverter());

                        // Types not listed leave the value as the raw JsonElement.
                        switch (config.Type)
                        {
                            case "tables":
                                value = JsonSerializer.Deserialize<Table[]>(element, options);
                                break;
                            case "odata":
                                value = JsonSerializer.Deserialize<ODataService>(element, options);
                                break;
                            case "openapi":
                                value = JsonSerializer.Deserialize<OpenApiService>(element, options);
                                break;
                            case "service":
                                value = JsonSerializer.Deserialize<RestService>(element, options);
                                break;
                            case "connectionStrings":
                                value = JsonSerializer.Deserialize<IDictionary<string, string>>(element, options);
                                break;
                            case "entities":
                                value = JsonSerializer.Deserialize<Entity[]>(element, options);
                                break;
                            case "entity":
                                value = JsonSerializer.Deserialize<Entity>(element, options);
                                break;
                            case "database":
                                value = JsonSerializer.Deserialize<Database>(element, options);
                                break;
                            case "cultures":
                                value = JsonSerializer.Deserialize<IEnumerable<string>>(element, options);
                                break;
                            case "component":
                                value = JsonSerializer.Deserialize<Component>(element, options);
                                break;
                            case "symbol":
                                value = JsonSerializer.Deserialize<SymbolData>(element, options);
                                break;
                            case "property-list":
                                value = JsonSerializer.Deserialize<PropertySymbol[]>(element, options);
                                break;
                        }
                    }
                    else if (value != null && config.Type == "databaseType")
                    {
                        // Database types are parsed without regard to case, so "sqlserver" and
                        // "SqlServer" give the same member.
                        value = Enum.Parse<DatabaseType>(value.ToString(), true);
                    }

                    // Allowed values are compared as strings, so a bool true must match "True".
                    // Example: with allowed "a" and "b", an input of "c" throws.
                    if (config.Values != null && !config.Values.Any(p => $"{p.Value}" == $"{value}"))
                    {
                        throw new ArgumentException($"Invalid value '{value}' provided for parameter {parameter.Key}.");
                    }
                }

                if (config.Role == "interactivity" && value != null)
                {
                    // Runs for both supplied and default values; this parse is case-sensitive.
                    value = Enum.Parse<InteractivityType>(value.ToString());
                }

                // A parameter counts as required unless it has a condition, is marked optional or
                // is boolean; only then does a null value throw.
                if (value == null && config.Condition == null && !config.Optional && config.Type != "boolean")
                {
                    throw new ArgumentException("Missing value for required parameter " + parameter.Key + ".");
                }

                // The result uses case-insensitive keys, so later lookups may use any casing.
                settings.Add(parameter.Key, value);
            }


            return settings;
        }

        /// <summary>
        /// Must run before Evaluate and ApplyTransformations: it installs the parameters all
        /// scripts read, checks every Each expression, and resolves the Open target.
        /// </summary>
        public void CreateScript(IDictionary<string, object> parameters)
        {
            globals.Parameters = parameters;

            foreach (var rule in Rules)
            {
                if (rule.Each != null)
                {
                    if (!String.IsNullOrEmpty(rule.Each.Collection))
                    {
                        // Collection and dictionary expressions are evaluated up front, so a
                        // missing parameter fails here with a clear message instead of later in
                        // Evaluate.
                        if (scriptRunner.Evaluate<object>(rule.Each.Collection, globals.ToScriptParameters()) == null)
                        {
                            throw new ApplicationException($"Each uses parameter '{rule.Each.Collection}' which does not exist.");
                        }
                    }

                    if (!String.IsNullOrEmpty(rule.Each.Dictionary))
                    {
                        if (scriptRunner.Evaluate<object>(rule.Each.Dictionary, globals.ToScriptParameters()) == null)
                        {
                            throw new ApplicationException($"Each uses parameter '{rule.Each.Dictionary}' which does not exist.");
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(Open))
            {
                // Open is interpolated with the new parameters and converted to a host path for
                // ShouldOpen.
                target = Interpolate(Open);
                target = target.AsHostPath();
            }
        }

        /// <summary>
        /// Evaluates the string with the script runner against current parameters; null passes
        /// through as null, which lets optional fields stay unset.
        /// </summary>
        private string Interpolate(string value)
        {
            return value != null ? scriptRunner.Evaluate<string>(value, globals.ToScriptParameters()) : null;
        }

        /// <summary>
        /// Builds one matcher per rule from its include and exclude patterns; repeated calls
        /// replace each rule's matcher, and null Rules leaves the map empty.
        /// </summary>
        public void InitMatchers()
        {
            if (Rules != null)
            {
                foreach (var rule in Rules)
                {
                    var matcher = new Matcher();

                    if (rule.Include != null)
                    {
                        matcher.AddIncludePatterns(rule.Include);
                    }

                    if (rule.Exclude != null)
                    {
                        matcher.AddExcludePatterns(rule.Exclude);
                    }
                    matchers[rule] = matcher;
                }
            }
        }

        /// <summary>
        /// Works out a rule's output path for a file. The rule's own Rename goes first, then the
        /// first destination whose condition holds renames or moves, and the rule's Move prefixes
        /// the result.
        /// </summary>
        private string GetTarget(Rule rule, string fileName)
        {
            string target = fileName;
            // Rename maps are keyed with forward slashes, so backslashes in the file name are
            // normalized only for the lookup.
            string path = fileName.Replace('\\', '/');

            if (rule.Rename?.ContainsKey(path) ?? false)
            {
                target = Interpolate(rule.Rename[path]);
            }

            if (rule.Destination != null)
            {
                // The first qualifying destination that renames or moves ends the loop; a
                // destination with neither is passed over.
                foreach (Destination item in rule.Destination)
                {
                    if (item.Condition == null || CheckCondition(item.Condition))
                    {
                        if (item.Rename?.TryGetValue(path, out var name) ?? false)
                        {
                            target = Interpolate(name);
                            break;
                        }

                        if (item.Move != null)
                        {
                            // A destination move wraps the name from any rule-level rename: rename
                            // "a.cs" to "b.cs" plus Move "src" gives src/b.cs.
                            target = Path.Combine(item.Move, target);
                            break;
                        }
                    }
                }
            }

            // The rule's Move applies on top, so destination "src" and rule "app" give
            // app/src/fileName.
            if (!String.IsNullOrEmpty(rule.Move))
            {
                target = Path.Combine(rule.Move, target);
            }
            return target;
        }

        /// <summary>
        /// Sends each output path for a template file to the callback. A file can yield several
        /// paths, one per matching rule and one per Each item whose condition holds. A file no rule
        /// matches is passed through once, unchanged.
        /// </summary>
        public async Task Evaluate(string rootDir, string fileName, Func<string, Task> callback)
        {
            var found = false;

            foreach (var pair in matchers)
            {
                var matcher = pair.Value;
                var rule = pair.Key;

                // The full path is matched relative to rootDir, so rule patterns are relative to
                // the template root.
                if (matcher.Match(rootDir, Path.Combine(rootDir, fileName)).HasMatches)
                {
                    found = true;

                    var target = fileName;

                    if (rule.Each != null)
                    {
                        if (!String.IsNullOrEmpty(rule.Each.Collection))
                        {
                            // The expression was checked non-null by CreateScript, so iteration
                            // can proceed; each item is bound under the Each parameter name before
                            // the condition and target are computed.
                            var collection = scriptRunner.Evaluate<IEnumerable>(rule.Each.Collection, globals.ToScriptParameters());

                            foreach (var item in collection)
                            {
                                bool execute = true;

                                globals.AddParameter(rule.Each.Parameter, item);

                                if (rule.Condition != null)
                                {
                                    execute = CheckCondition(rule.Condition);
                                }

                                if (execute)
                                {
                                    // The target is recomputed per item because renames and
                                    // conditions may depend on the item just bound.
                                    target = GetTarget(rule, fileName);
                                    await callback(target.AsHostPath());
                                }
                            }
                        }

                        if (!String.IsNullOrEmpty(rule.Each.Dictionary))
                        {
                            // Dictionary entries bind both the Key and the Value name, so
                            // conditions and renames can use either.
                            var collection = scriptRunner.Evaluate<IDictionary>(rule.Each.Dictionary, globals.ToScriptParameters());

                            foreach (DictionaryEntry item in collection)
                            {
                                bool execute = true;

                                globals.AddParameter(rule.Each.Key, item.Key);
                                globals.AddParameter(rule.Each.Value, item.Value);

                                if (rule.Condition != null)
                                {
                                    execute = CheckCondition(rule.Condition);
                                }

                                if (execute)
                                {
                                    target = GetTarget(rule, fileName);
                                    await callback(target.AsHostPath());
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without Each, one condition check decides whether the single target is
                        // emitted.
                        if (rule.Condition == null || CheckCondition(rule.Condition))
                        {
                            target = GetTarget(rule, fileName);
                            await callback(target.AsHostPath());
                        }
                    }
                }
            }

            // An unmatched file is passed through as given, without AsHostPath conversion; a
            // matched file whose conditions all fail yields nothing.
            if (!found)
            {
                await callback(fileName);
            }
        }
    }
}
