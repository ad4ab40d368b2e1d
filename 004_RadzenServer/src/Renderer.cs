/*
 * Renders a component type to an HTML string outside a running app, using a fixed service provider
 * that holds a JS runtime and a navigation manager for components that inject them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace Radzen.Server {
	public class Renderer {
		private readonly IServiceProvider serviceProvider;

		public Renderer() {
			var services = new ServiceCollection();
			services.AddSingleton<Microsoft.JSInterop.IJSRuntime>(new JSRuntime());
			services.AddSingleton<NavigationManager>(new UriHelper());

			this.serviceProvider = services.BuildServiceProvider();
		}

		public async Task<string> RenderComponent(Type type) {
			// A fresh renderer is built for each call and shares only the service provider, so no
			// component state carries over between renders.
			var html = new HtmlRenderer(serviceProvider, NullLoggerFactory.Instance, HtmlEncoder.Default.Encode);

			// Rendering is started through the renderer's dispatcher, which runs the work in the
			// context the renderer expects.
			var output = await html.Dispatcher.InvokeAsync(() => {
				return html.RenderComponentAsync(type, ParameterView.Empty);
			});

			// The rendered tokens are joined with no separator to form the complete markup.
			return string.Join("", output.Tokens);
		}
	}
}
