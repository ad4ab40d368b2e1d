/*
 * Serves JSON commands: each request body is read whole, parsed into a command and arguments, and
 * sent to the handler registered under that command name, or to an error handler if no name
 * matches. Handle wraps every command, times it, adds the elapsed milliseconds under
 * "diagnostics", turns any exception into an error object with status 500, and writes the result
 * as JSON. Commands pass code and project details to the analyzer, the compiler and the renderer,
 * and "stop" shuts the host down once its reply is sent.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Radzen.Server {
	public class RequestHandler {
		private readonly Analyzer analyzer;
		private readonly Compiler compiler;
		private readonly Renderer renderer;
		private readonly RequestDelegate next;
		private readonly IHostApplicationLifetime applicationLifetime;
		private readonly IDictionary<string, Func<HttpContext, Request, Task<IDictionary<string, object>>>> handlers;


		public RequestHandler(RequestDelegate next, Compiler compiler, Renderer renderer, Analyzer analyzer, IHostApplicationLifetime applicationLifetime) {
			this.next = next;
			this.analyzer = analyzer;
			this.compiler = compiler;
			this.renderer = renderer;
			this.applicationLifetime = applicationLifetime;
			// Command names must match the request's Command exactly, since the dictionary uses
			// the default case-sensitive string comparer.
			this.handlers = new Dictionary<string, Func<HttpContext, Request, Task<IDictionary<string, object>>>>() {
				["methods"] = Methods,
				["schemas"] = Schemas,
				["stop"] = Stop,
				["render"] = Render,
				["project"] = Project,
				["infer"] = Infer,
				["autocomplete"] = AutoComplete
			};
		}

		public async Task Invoke(HttpContext context) {
			using (var reader = new StreamReader(context.Request.Body))
				await Handle(context, async () => {
					var body = await reader.ReadToEndAsync();

					var request = Request.Parse(body);
					Func<HttpContext, Request, Task<IDictionary<string, object>>> handler = UnknownRequest;

					// TryGetValue sets handler to null when the command is missing, so the
					// fallback has to be assigned again here.
					if (!handlers.TryGetValue(request.Command, out handler))
						handler = UnknownRequest;

					var response = await handler(context, request);

					return response;
				});
		}

		/// <summary>
		/// Loads the project at "projectPath" before replying "Done", so later analyzer commands
		/// can use it.
		/// </summary>
		public Task<IDictionary<string, object>> Project(HttpContext context, Request request) {
			var result = new Dictionary<string, object>() {
				["event"] = "Done"
			};
			var projectPath = request.Arguments["projectPath"] as string;
			analyzer.LoadProject(projectPath);
			return Task.FromResult<IDictionary<string, object>>(result);
		}

		public Task<IDictionary<string, object>> UnknownRequest(HttpContext context, Request request) {
			var result = new Dictionary<string, object>() {
				["event"] = "Error",
				["message"] = "Unknown request: " + request.Command
			};
			return Task.FromResult<IDictionary<string, object>>(result);
		}

		public async Task<IDictionary<string, object>> AutoComplete(HttpContext context, Request request) {
			var fileName = request.Arguments["fileName"] as string;

			var code = request.Arguments["code"] as string;
			var @class = request.Arguments["class"] as string;
			var @namespace = request.Arguments["namespace"] as string;
			var filter = request.Arguments["filter"] as string;
			var usings = Array.Empty<string>();
			// "usings" is optional; without it the analyzer gets an empty array.
			if (request.Arguments.ContainsKey("usings")) {
				var jsonUsings = request.Arguments["usings"] as JArray;
				usings = jsonUsings.ToObject<string[]>();
			}
			var result = await analyzer.AutoComplete(fileName, @namespace, @class, usings, code, filter);

			return result;
		}

		public async Task<IDictionary<string, object>> Infer(HttpContext context, Request request) {
			var fileName = request.Arguments["fileName"] as string;

			var expression = request.Arguments["expression"] as string;
			var @class = request.Arguments["class"] as string;
			var @namespace = request.Arguments["namespace"] as string;
			var resultType = request.Arguments["resultType"] as string;
			var argsType = request.Arguments["argsType"] as string;
			var usings = Array.Empty<string>();
			if (request.Arguments.ContainsKey("usings")) {
				var jsonUsings = request.Arguments["usings"] as JArray;
				usings = jsonUsings.ToObject<string[]>();
			}
			var result = await analyzer.Infer(fileName, @namespace, @class, usings, resultType, argsType, expression);

			return result;
		}

		public async Task<IDictionary<string, object>> Methods(HttpContext context, Request request) {
			var fileName = request.Arguments["fileName"] as string;

			var @namespace = request.Arguments["namespace"] as string;
			var @class = request.Arguments["class"] as string;

			var result = await analyzer.GetMethods(fileName, @namespace, @class);

			return result;
		}

		public async Task<IDictionary<string, object>> Schemas(HttpContext context, Request request) {
			var result = await analyzer.GetSchemas();

			return result;
		}

		/// <summary>
		/// Compiles the posted code to a component type and renders it; the reply holds only "html"
		/// and no "event" key.
		/// </summary>
		public async Task<IDictionary<string, object>> Render(HttpContext context, Request request) {
			var code = request.Arguments["code"] as string;

			var type = compiler.Compile(code);

			var html = await renderer.RenderComponent(type);

			return new Dictionary<string, object>() {
				["html"] = html
			};
		}

		public Task<IDictionary<string, object>> Stop(HttpContext context, Request request) {
			// Shutdown is queued in OnCompleted so the client gets "Stopped" before the host
			// stops, and Task.Run keeps StopApplication from running inside that callback.
			context.Response.OnCompleted(state => Task.Run(() => applicationLifetime.StopApplication()), null);
			var result = new Dictionary<string, object>() {
				["event"] = "Stopped"
			};
			return Task.FromResult<IDictionary<string, object>>(result);
		}

		/// <summary>
		/// The timing covers the whole handler passed in, which for Invoke includes reading and
		/// parsing the body. For example, a command that takes 42 ms returns its own keys plus
		/// "diagnostics": {"duration": 42}.
		/// </summary>
		private async Task Handle(HttpContext context, Func<Task<IDictionary<string, object>>> handler) {
			var watch = new Stopwatch();
			IDictionary<string, object> responseJson;

			try {
				watch.Start();

				var response = await handler();

				watch.Stop();

				responseJson = response;

				var diagnostics = new Dictionary<string, object>() {
					["duration"] = watch.ElapsedMilliseconds
				};

				// This writes into the dictionary the handler returned, so every handler must
				// return a writable dictionary.
				responseJson["diagnostics"] = diagnostics;
			} catch (Exception e) {
				// The error reply replaces whatever the handler would have returned and has no
				// "diagnostics" entry.
				responseJson = new Dictionary<string, object>() {
					["event"] = "Error",
					["message"] = e.Message
				};
				// The status is set before the body is written, while the response has not yet
				// started.
				context.Response.StatusCode = 500;
			}

			await context.Response.WriteAsync(JsonConvert.SerializeObject(responseJson));
		}

	}
}
