/*
 * Exposes the design-time services of the server as HTTP POST endpoints. Each action binds a JSON
 * body and hands its fields to one of the injected collaborators: SolutionFacade for project,
 * file, code-analysis, theme and data work; BuildService and DeployService for running and
 * publishing; TemplateEngine for scaffolding; DatabaseService for listing databases. The result
 * goes back as JSON, plain text or a bare 200. Several actions stop any running build before they
 * touch the project, and Generate pauses the solution while templates run and the output is
 * rebuilt. The controller keeps no state of its own beyond the injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Radzen.Design;

namespace Radzen.Server {
    /// <summary>
    /// Has no class-level route prefix, so each action's template, with or without a leading slash,
    /// resolves from the site root. Failures are handled action by action: some actions catch
    /// nothing and let exceptions propagate, some catch only ApplicationException or
    /// NotSupportedException, and some catch every Exception and turn it into a 400 response
    /// carrying the error text.
    /// </summary>
    public class ProgramController : Controller {
        /// <summary>
        /// Used only by Generate and ListEntities, through Measure and MeasureAsync wrappers that
        /// label and time a single step.
        /// </summary>
        private readonly ILogger logger;
        private readonly SolutionFacade facade;
        /// <summary>
        /// Only ListDatabases and InferDatabase read this field; every other action reaches data
        /// through the facade.
        /// </summary>
        private readonly DatabaseService databaseService;
        /// <summary>
        /// The instance is used by GetTemplate and Generate. Template listing and template settings
        /// go through static TemplateEngine members instead.
        /// </summary>
        private readonly TemplateEngine templateEngine;
        /// <summary>
        /// Lets the Stop action shut down the whole host process, not just the build.
        /// </summary>
        private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime;
        private readonly BuildService build;
        private readonly DeployService deploy;

        /// <summary>
        /// Receives every collaborator through constructor injection and stores each in a readonly
        /// field, so an action never swaps a service partway through a request.
        /// </summary>
        public ProgramController(ILogger logger, SolutionFacade facade, DatabaseService databaseService, TemplateEngine templateEngine, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime, BuildService build, DeployService deploy) {
            this.logger = logger;
            this.facade = facade;
            this.databaseService = databaseService;
            this.templateEngine = templateEngine;
            this.lifetime = lifetime;
            this.build = build;
            this.deploy = deploy;
        }

        [HttpPost("/connectionStrings")]
        public IActionResult ConnectionStrings([FromBody] Request request) {
            // The running build is stopped before the facade reads the file's connection strings.
            build.Stop();

            var result = facade.GetConnectionStrings(request.FileName);

            return Ok(result);
        }

        [HttpPost("/deploy")]
        public async Task<IActionResult> Deploy([FromBody] DeployRequest request) {
            // The build is stopped before deploying, so the deploy does not run alongside a
            // running build.
            build.Stop();

            var result = await deploy.DeployAsync(request.FileName, request.Type);

            return Ok(result);
        }

        [HttpPost("/startBuild")]
        public async Task<IActionResult> StartBuild([FromBody] StartBuildRequest request) {
            // Starting is awaited, so the 200 goes back only after BuildService.Start completes.
            // The project list and Android SDK path are passed through as given, including null.
            await build.Start(request.LaunchBrowser, request.Framework, request.StartProjects, request.AndroidSdkPath);

            return Ok();
        }

        [HttpPost("/stopBuild")]
        public IActionResult StopBuild() {
            // Stops only the build; the host keeps serving requests, unlike the /stop action.
            build.Stop();

            return Ok();
        }

        [HttpPost("/stop")]
        public IActionResult Stop() {
            // The build is stopped before StopApplication asks the host to shut down, so the build
            // is not left running once the process begins to exit.
            build.Stop();
            lifetime.StopApplication();

            return Ok();
        }

        [HttpPost("minimize")]
        public async Task<IActionResult> Minimize([FromBody]MinimizeRequest request) {
            // Content sends the string as a plain-text body without JSON-encoding it, so the
            // client receives exactly the text the facade returned.
            var value = await facade.MinimizeType(request.FileName, request.Type);

            return Content(value);
        }

        [HttpPost("infer")]
        public async Task<IActionResult> Infer([FromBody] InferRequest request) {
            var value = await facade.InferType(request.FileName, request.Value);

            return Content(value);
        }
        
        [HttpPost("inferGeneric")]
        public async Task<IActionResult> InferGeneric([FromBody] InferGenericRequest request) {
            // Like Infer, but also passes the Name field to the facade, and likewise returns the
            // result as raw text.
            var value = await facade.InferGeneric(request.FileName, request.Value, request.Name);

            return Content(value);
        }

        [HttpPost("relatedFiles")]
        public async Task<IActionResult> RelatedFiles([FromBody] MethodsRequest request) {
            var result = await facade.GetRelatedFiles(request.FileName);

            return Json(result);
        }

        [HttpPost("symbols")]
        public async Task<IActionResult> Symbols([FromBody] SymbolsRequest request) {
            // Forwards the file, token, filter, offset and source text together so the facade can
            // resolve symbols against the editor's current contents. This overload is distinct
            // from the type-only GetSymbols used by symbolsOf.
            var result = await facade.GetSymbols(request.FileName, request.Token, request.Filter, request.Offset, request.Source);

            // The options are built afresh on each request: property names and enum values are
            // camel-cased, and SymbolConverter controls how symbol objects are written.
            // Json(result) without options would instead use the application-wide serializer
            // settings.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = {
                    new SymbolConverter(),
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(result, options);
        }

        [HttpPost("symbolsOf")]
        public async Task<IActionResult> GetSymbols([FromBody] GetPropertiesRequest request) {
            // Looks symbols up from the type name alone, without a file, offset or source.
            var result = await facade.GetSymbols(request.Type);

            // Same serializer setup as the symbols action, so both endpoints emit symbols in the
            // same shape.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = {
                    new SymbolConverter(),
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(result, options);
        }

        [HttpPost("collectionSymbols")]
        public async Task<IActionResult> CollectionSymbols([FromBody] Request request) {
            // Uses the same SymbolConverter options as the other symbol endpoints so collection
            // symbols serialize identically.
            var result = await facade.GetCollectionSymbols(request.FileName);

            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = {
                    new SymbolConverter(),
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(result, options);
        }

        [HttpPost("deploymentProfiles")]
        public async Task<IActionResult> DeploymentProfiles([FromBody] Request request) {
            // Only templates tagged "deploy" are fetched. Their Values are then handed to the
            // facade, which builds the deployment profiles for the given file from them.
            var templates = await TemplateEngine.GetTemplates(new[] {"deploy"});

            var result = await facade.GetDeploymentProfiles(request.FileName, templates.Values);

            return Json(result);
        }

        [HttpPost("templateSettings")]
        public async Task<IActionResult> TemplateSettings([FromBody] Request request) {
            // Reads the settings from the static TemplateEngine; the FileName in the request body
            // is not used.
            var result = await TemplateEngine.GetTemplateSettings();

            return Json(result);
        }

        [HttpPost("inferPageName")]
        public IActionResult InferPageName([FromBody] EntityRequest request) {
            // Both names go through Template.Type. For example, an entity named Order with entity
            // set Orders yields a PageName derived from Order and a RoutePath derived from Orders.
            var pageName = Template.Type(request.Entity.Name);
            var routePath = Template.Type(request.Entity.EntitySetName);
            
            return Json(new {
                PageName = pageName,
                RoutePath = routePath
            });
        }

        [HttpPost("methods")]
        public async Task<IActionResult> Methods([FromBody] MethodsRequest request) {
            var result = await facade.GetMethods(request.FileName);

            return Json(result);
        }

        [HttpPost("overrides")]
        public async Task<IActionResult> Overrides([FromBody] MethodsRequest request) {
            var result = await facade.GetOverrides(request.FileName);

            return Json(result);
        }

        [HttpPost("members")]
        public async Task<IActionResult> Members([FromBody] MembersRequest request) {
            var result = await facade.GetMembers(request.FileName, request.Filter);

            // Unlike the symbol endpoints, no SymbolConverter is registered here; only
            // camel-casing and string enums apply.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = {
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(result, options);
        }

        [HttpPost("statements")]
        public async Task<IActionResult> Statements([FromBody] StatementsRequest request) {
            var result = await facade.GetStatements(request.FileName, request.Method);

            // StatementConverter takes the place of SymbolConverter because the result holds
            // statements rather than symbols.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = {
                    new StatementConverter(),
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(result, options);
        }

        [HttpPost("/openProject")]
        public async Task<IActionResult> OpenProject([FromBody] OpenApplicationRequest request) {
            try {
                // The third argument is always false from this endpoint; the open-application
                // request only controls the OverrideLifeCycle flag.
                var result = await facade.LoadProject(request.FileName, request.OverrideLifeCycle, false);

                return Json(result);
            } catch (ApplicationException ex) {
                // Both caught exception types return the full ToString text, stack trace included,
                // through the base BadRequest(object). Any other exception type propagates
                // unhandled.
                return BadRequest(new { Error = ex.ToString() });
            } catch (NotSupportedException ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/changeFramework")]
        public IActionResult ChangeFramework([FromBody] ChangeFrameworkRequest request) {
            try {
                // Returns a bare 200 on success. Only ApplicationException and
                // NotSupportedException are turned into 400 responses.
                facade.ChangeFramework(request.FileName, request.Framework, request.OverrideLifeCycle);

                return Ok();
            } catch (ApplicationException ex) {
                return BadRequest(new { Error = ex.ToString() });
            } catch (NotSupportedException ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/dir")]
        public IActionResult Dir([FromBody] ReadDirectoryRequest request) {
            try {
                // Reads the directory through facade.Context.
                var result = facade.Context.GetDirectory(request.Path);

                return Json(result);
            } catch (ApplicationException ex) {
                // ex has the static type ApplicationException, so this call binds to the private
                // overload that reports the inner exception's text rather than the outer one.
                return BadRequest(ex);
            }
        }

        [HttpPost("/openFile")]
        public async Task<IActionResult> OpenFile([FromBody] OpenFileRequest request) {
            try {
                // Cache is passed straight through to the facade, and the file contents come back
                // as plain text, not JSON.
                var value = await facade.OpenFileAsync(request.FileName, request.Cache);

                return Content(value);
            } catch (ApplicationException ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/updateFile")]
        public IActionResult UpdateFile([FromBody] SaveFileRequest request) {
            // Calls the synchronous UpdateFile and does not await it, unlike /saveFile, which
            // awaits facade.SaveFile with the same request type.
            facade.UpdateFile(request.FileName, request.Source);

            return Ok();
        }

        [HttpPost("/assets")]
        public IActionResult Assets([FromBody] GetThemeRequest request) {
            // WWWRoot from the request is forwarded so the facade can locate assets for the given
            // project file.
            var assets = facade.GetAssets(request.FileName, request.WWWRoot);

            return Json(assets);
        }

        [HttpPost("/databases")]
        public async Task<IActionResult> Databases([FromBody] Request request) {
            var databases = await facade.GetDatabases(request.FileName);

            return Json(databases);
        }

        [HttpPost("/odata")]
        public IActionResult InferOData([FromBody] InferODataRequest request) {
            var value = facade.InferOData(request.Name, request.Data);

            return Json(value);
        }

        [HttpPost("/openapi")]
        public IActionResult InferOpenApi([FromBody] InferOpenApiRequest request) {
            var value = facade.InferOpenApi(request.Name, request.SpecificationUrl, request.Data);

            return Json(value);
        }

        [HttpPost("/images")]
        public IActionResult Images([FromBody] Request request) {
            // The request body is bound but not read; the image list comes from the facade alone.
            var images = facade.GetImages();

            return Json(images);
        }

        [HttpPost("/closeFile")]
        public IActionResult CloseFile([FromBody] OpenFileRequest request) {
            // Reuses OpenFileRequest but passes only FileName.
            facade.CloseFile(request.FileName);

            return Ok();
        }

        [HttpPost("/saveFile")]
        public async Task<IActionResult> SaveFile([FromBody] SaveFileRequest request) {
            await facade.SaveFile(request.FileName, request.Source);

            return Ok();
        }

        [HttpPost("/complete")]
        public async Task<IActionResult> Complete([FromBody] CompletionRequest request) {
            // The whole completion request goes to the facade rather than individual fields. The
            // same pattern holds for signature, quick info and resolve.
            var items = await facade.Complete(request);

            return Ok(items);
        }

        [HttpPost("/signature")]
        public async Task<IActionResult> Signature([FromBody] SignatureRequest request) {
            var items = await facade.Signature(request);

            return Ok(items);
        }

        [HttpPost("/quickInfo")]
        public async Task<IActionResult> QuickInfo([FromBody] SignatureRequest request) {
            // Quick info shares SignatureRequest with the signature endpoint, so a client sends
            // the same body shape for both.
            var items = await facade.QuickInfo(request);

            return Ok(items);
        }

        [HttpPost("/resolve")]
        public async Task<IActionResult> Resolve([FromBody] ResolveRequest request) {
            var item = await facade.Resolve(request);

            return Json(item);
        }

        [HttpPost("/properties")]
        public async Task<IActionResult> Properties([FromBody] GetPropertiesRequest request) {
            // Serialized with the same SymbolConverter options as the symbol endpoints, so
            // property symbols match their shape.
            var items = await facade.GetProperties(request.FileName, request.Type);

            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { 
                    new SymbolConverter(),
                    new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(items, options);
        }

        [HttpPost("/action")]
        public async Task<IActionResult> Action([FromBody] ActionRequest request) {
            // Applies the chosen Action at the given Range of Source; /actions lists the available
            // actions for that same range without applying any.
            var items = await facade.Action(request.FileName, request.Source, request.Range, request.Action);

            return Json(items);
        }

        [HttpPost("/actions")]
        public async Task<IActionResult> Actions([FromBody] ActionRequest request) {
            var items = await facade.GetActions(request.FileName, request.Source, request.Range);

            return Json(items);
        }

        [HttpPost("/candidates")]
        public async Task<IActionResult> Candidates([FromBody] GetCandidatesRequest request) {
            // Name and Type are both forwarded together with the file to select matching
            // candidates.
            var items = await facade.GetCandidates(request.FileName, request.Name, request.Type);

            return Json(items);
        }

        [HttpPost("/expression")]
        public async Task<IActionResult> Expression([FromBody] GetExpressionPropertiesRequest request) {
            var items = await facade.GetExpressionProperties(request.FileName, request.Expression);

            // Expression properties are symbols too, hence the same converter setup.
            var options = new JsonSerializerOptions {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { 
                    new SymbolConverter(),
                     new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
                }
            };

            return Json(items, options);
        }

        [HttpPost("/routes")]
        public IActionResult Routes([FromBody] Request request) {

            // Routes come back as a plain-text body via Content, not as serialized JSON.
            var result = facade.Routes(request.FileName);

            return Content(result);
        }

        [HttpPost("/cultures")]
        public async Task<IActionResult> Cultures([FromBody] Request request) {
            var value = await facade.GetCultures(request.FileName);

            return Json(value);
        }

        [HttpPost("/setCulture")]
        public async Task<IActionResult> SetCulture([FromBody] SetCultureRequest request) {
            // Awaited, so the 200 is sent only after the culture has been applied to the project.
            await facade.SetCultureAsync(request.FileName, request.Culture);

            return Ok();
        }

        [HttpPost("/collect")]
        public IActionResult Collect() {
            // Catches every exception type, unlike most actions, and reports the full exception
            // text as a 400.
            try {
                facade.Collect();

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/render")]
        public async Task<IActionResult> Render([FromBody] RenderRequest request) {
            try {
                // The Layout value is forwarded with the file and its source. On success only a
                // bare 200 is returned.
                await facade.Render(request.FileName, request.Source, request.Layout);

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/layouts")]
        public async Task<IActionResult> Layouts([FromBody] Request request) {
            try {
                var layouts = await facade.Layouts(request.FileName);

                return Json(layouts);
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        /// <summary>
        /// Body for /setTheme: the Theme value plus a string Value, applied to the project named by
        /// FileName.
        /// </summary>
        public class SetThemeRequest {
            public Theme Theme { get; set; }

            public string Value { get; set; }

            public string FileName { get; set; }
        }

        [HttpPost("/setTheme")]
        public async Task<IActionResult> SetTheme([FromBody] SetThemeRequest request) {
            try {
                await facade.SetTheme(request.FileName, request.Theme, request.Value);

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        /// <summary>
        /// Shared by /setThemeProperty, which uses both fields, and /resetTheme, which reads only
        /// FileName.
        /// </summary>
        public class SetThemePropertyRequest {
            public IDictionary<string, string> Properties { get; set; }

            public string FileName { get; set; }
        }

        [HttpPost("/resetTheme")]
        public async Task<IActionResult> ResetTheme([FromBody] SetThemePropertyRequest request) {
            try {
                // Only FileName is used; any Properties sent in the body are ignored on reset.
                await facade.ResetTheme(request.FileName);

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        /// <summary>
        /// Names a single theme property to remove from the project given by FileName.
        /// </summary>
        public class RemoveThemePropertyRequest {
            public string Name { get; set; }

            public string FileName { get; set; }
        }

        [HttpPost("/removeThemeProperty")]
        public async Task<IActionResult> RemoveThemeProperty([FromBody] RemoveThemePropertyRequest request) {
            try {
                await facade.RemoveThemeProperty(request.FileName, request.Name);

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/setThemeProperty")]
        public async Task<IActionResult> SetThemeProperty([FromBody] SetThemePropertyRequest request) {
            try {
                // All key/value pairs in the dictionary are sent in one call rather than one
                // request per property.
                await facade.SetThemeProperty(request.FileName, request.Properties);

                return Ok();
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/getThemeProperties")]
        public async Task<IActionResult> GetThemeProperties([FromBody] Request request) {
            try {
                var result = await facade.GetThemeProperties(request.FileName);

                return Json(result);
            } catch (Exception ex) {
                return BadRequest(new { Error = ex.ToString() });
            }
        }

        [HttpPost("/getTemplates")]
        public async Task<IActionResult> GetTemplates([FromBody] GetTemplatesRequest request) {
            // The Tags from the request filter the template list, the same way /deploymentProfiles
            // asks only for "deploy".
            var templates = await TemplateEngine.GetTemplates(request.Tags);

            return Json(templates);
        }

        [HttpPost("/getTemplate")]
        public async Task<IActionResult> GetTemplate([FromBody] GenerateRequest request) {
            // Uses the injected instance rather than the static TemplateEngine members, and treats
            // Source as the template to load.
            var result = await templateEngine.GetTemplate(request.Source);

            return Json(result);
        }

        [HttpPost("/generate")]
        public async Task<IActionResult> Generate([FromBody] GenerateRequest request) {
            // The server that owns the destination is looked up first, so the solution can be
            // paused before any files are written.
            var server = facade.ServerOf(request.Dest);

            try {
                if(server != null) {
                    // Pausing the solution here is matched by Resume in the finally block, which
                    // runs on success, on a caught ArgumentException, and on any exception that
                    // propagates.
                    server.Solution.Pause();
                }

                var clientProject = facade.WebAssemblyProject();
                // A client is resolved only when a WebAssembly project and a server both exist;
                // otherwise client stays null and the template runs for the server alone.
                var client = clientProject != null && server != null ? facade.ServerOf(clientProject.FilePath) : null;

                // The template writes its output for the destination, and OutputFileNames in the
                // result drives the rebuild below. The server project, client project and both
                // servers are passed in so a template can write into either side.
                var result = await logger?.MeasureAsync("RunAsync", () => templateEngine.RunAsync(request.Source, request.Dest, request.Overwrite, request.Parameters, server?.Context.Project, clientProject, server, client));
                // SkipBuild lets the caller write files without triggering a rebuild. With no
                // server, no build runs at all.
                if (server != null && !request.SkipBuild) {
                    if(client != null && server != client) {
                        // Output files are split by the prefix of each project's path. For
                        // example, with server path /app/Server and client path /app/Client,
                        // /app/Server/Pages/A.razor goes to the server list and
                        // /app/Client/Pages/B.razor to the client list. A file under neither path
                        // goes to neither build.
                        var serverOutputFiles = result.OutputFileNames.Where(x => x.StartsWith(server.Context.ProjectPath)).ToList();
                        var clientOutputFiles = result.OutputFileNames.Where(x => x.StartsWith(client.Context.ProjectPath)).ToList();

                        await logger?.MeasureAsync("BuildAsync Server", () => server.Solution.BuildAsync(server.Context, serverOutputFiles));
                        // The client build also runs through server.Solution, but with the
                        // client's context and only the client's files. It starts after the server
                        // build completes.
                        await logger?.MeasureAsync("BuildAsync Client", () => server.Solution.BuildAsync(client.Context, clientOutputFiles));
                    } else {
                        // When there is no separate client, every output file is rebuilt in the
                        // server context in one call.
                        await logger?.MeasureAsync("BuildAsync", () => server.Solution.BuildAsync(server.Context, result.OutputFileNames));
                    }
                }

                return Json(result);
            } catch (ArgumentException ex) {
                // A missing or invalid template parameter.
                return BadRequest(new { Error = ex.Message });
            } finally {
                if (server != null) {
                    server.Solution.Resume();
                }
            }
        }

        [HttpPost("/toolbox")]
        public IActionResult Toolbox([FromBody] Request request) {
            var value = facade.Toolbox(request.FileName);

            return Content(value);
        }

        [HttpPost("/delete")]
        public IActionResult Delete([FromBody] Request request) {
            facade.Delete(request.FileName);

            return Ok();
        }

        [HttpPost("/exportedTypes")]
        public IActionResult ExportedTypes([FromBody] Request request) {
            var result = facade.GetExportedTypes(request.FileName);

            return Json(result);
        }

        [HttpPost("/find")]
        public IActionResult Find([FromBody] FindRequest request) {
            // Looks up the given Value through the facade and returns whatever it finds as JSON.
            var dll = facade.Find(request.Value);

            return Json(dll);
        }

        [HttpPost("/createFile")]
        public IActionResult CreateFile([FromBody] Request request) {
            // Refuses to overwrite. Without this check, WriteAllText would replace an existing
            // file's contents with an empty string.
            if (System.IO.File.Exists(request.FileName)) {
                return BadRequest(new { Error = $"File {request.FileName} already exists." });
            }

            // Creates the file empty; any content is written later through the file endpoints.
            System.IO.File.WriteAllText(request.FileName, string.Empty);

            return Ok();
        }

        [HttpPost("/diagnostics")]
        public async Task<IActionResult> GetDiagnostics([FromBody] Request request) {
            var diagnostics = await facade.GetDiagnostics(request);

            return Ok(diagnostics);
        }

        [HttpPost("/localization")]
        public IActionResult GetLocalization([FromBody] GetLocalizationRequest request) {
            var result = facade.GetLocalization(request);

            return Ok(result);
        }

        [HttpPost("/saveLocalization")]
        public async Task<IActionResult> SaveLocalization([FromBody] LocalizationRequest request) {
            await facade.SaveLocalization(request);

            return Ok();
        }

        [HttpPost("/createDirectory")]
        public IActionResult CreateDirectory([FromBody] Request request) {
            // Returns 400 when the directory already exists rather than treating the call as a
            // no-op.
            if (System.IO.Directory.Exists(request.FileName)) {
                return BadRequest(new { Error = $"Directory {request.FileName} already exists." });
            }

            // Directory.CreateDirectory also creates any missing parent directories in the path.
            System.IO.Directory.CreateDirectory(request.FileName);

            return Ok();
        }

        [HttpPost("/listDatabases")]
        public IActionResult ListDatabases([FromBody] GetDatabasesRequest request) {
            try {
                // Goes straight to DatabaseService rather than the facade, so the listing does not
                // depend on the facade.
                var result = databaseService.GetDatabases(request);

                return Json(result);
            } catch (ApplicationException ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/entities")]
        public IActionResult ListEntities() {
            // With no project loaded, an empty JSON array is returned and the facade's GetEntities
            // is not called.
            if (facade.Context == null) {
                return Json(Enumerable.Empty<Entity>());
            }

            // The entity query is timed under the label GetEntities through the logger wrapper.
            var result = logger.Measure("GetEntities", () => facade.GetEntities());
      
            return Json(result);
        }

        [HttpPost("/inferDatabase")]
        public IActionResult InferDatabase([FromBody] InferDatabaseRequest request) {
            try {
                // The database service is handed to the facade so the inference can query the
                // database it describes.
                var result = facade.InferDatabase(databaseService, request);

                return Json(result);
            } catch (ApplicationException ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/roles")]
        public async Task<IActionResult> Roles() {
            try {
                var result = await facade.GetRoles();

                return Json(result);
            } catch(Exception ex) {
                // The static type here is Exception, so the general private overload is used and
                // the full exception text is returned.
                return BadRequest(ex);
            }
        }

        [HttpPost("/restServices")]
        public IActionResult GetRestServices([FromBody] Request request) {
            try {
                var services = facade.GetRestServices(request.FileName);

                return Json(services);
            } catch(Exception ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/odataServices")]
        public IActionResult GetODataServices([FromBody] Request request) {
            try {
                var services = facade.GetODataServices(request.FileName);

                return Json(services);
            } catch (Exception ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/openapiServices")]
        public IActionResult GetOpenApiServices([FromBody] Request request) {
            try {
                var services = facade.GetOpenApiServices(request.FileName);

                return Json(services);
            } catch (Exception ex) {
                return BadRequest(ex);
            }
        }

        [HttpPost("/inferSchemas")]
        public IActionResult InferSchemas([FromBody] InferSchemasRequest request) {
            try {
                // A static call that never touches the facade, so it does not depend on the
                // facade's loaded project.
                var result = RestSchemaInferrer.InferSchemas(request.Namespace, request.Name, request.Data, null);

                return Json(result);
            } catch (ApplicationException ex) {
                return BadRequest(ex);
            }
        }

        /// <summary>
        /// Reports ex.InnerException rather than ex itself. Overload resolution picks this method
        /// whenever the argument's static type is ApplicationException.
        /// </summary>
        private IActionResult BadRequest(ApplicationException ex) {
             return BadRequest(new { Error = ex.InnerException.ToString() });
        }

        /// <summary>
        /// Used for arguments typed as Exception. The full text, including the stack trace, goes
        /// into the Error field. Both helpers end up calling the base BadRequest(object), since
        /// neither private overload accepts an anonymous object.
        /// </summary>
        private IActionResult BadRequest(Exception ex) {
            return BadRequest(new { Error = ex.ToString() });
        }

        /// <summary>
        /// Carries the four values forwarded to BuildService.Start: whether to launch a browser,
        /// the target framework, which projects to start, and the Android SDK path.
        /// </summary>
        public class StartBuildRequest {
            public bool LaunchBrowser { get; set; }

            public string Framework { get; set; }

            public IEnumerable<string> StartProjects { get; set; }

            public string AndroidSdkPath { get; set; }
        }
    }
}
