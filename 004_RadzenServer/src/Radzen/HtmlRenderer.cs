using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Radzen
{
    /// <summary>
    /// Renders a component to HTML text, over the framework's static HTML renderer.
    /// </summary>
    public class HtmlRenderer
    {
        private readonly Microsoft.AspNetCore.Components.Web.HtmlRenderer renderer;

        public HtmlRenderer(IServiceProvider serviceProvider, ILoggerFactory loggerFactory, Func<string, string> htmlEncoder)
        {
            renderer = new Microsoft.AspNetCore.Components.Web.HtmlRenderer(serviceProvider, loggerFactory);
        }

        public Dispatcher Dispatcher => renderer.Dispatcher;

        /// <summary>
        /// Must be called through Dispatcher, as the framework renderer requires. The whole output
        /// comes back as one string.
        /// </summary>
        public async Task<ComponentRenderedText> RenderComponentAsync(Type componentType, ParameterView initialParameters)
        {
            var root = await renderer.RenderComponentAsync(componentType, initialParameters);

            return new ComponentRenderedText(0, new[] { root.ToHtmlString() });
        }
    }
}
