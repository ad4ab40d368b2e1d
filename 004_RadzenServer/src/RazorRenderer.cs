/*
 * Renders a compiled Razor page type to a string without a real HTTP request. Each call builds a
 * DefaultHttpContext over the injected service provider, an empty ActionContext, and a ViewContext
 * whose view renders nothing and whose temp data is neither loaded nor stored. IRazorPageActivator
 * then fills the page's injected properties before the page runs into a StringWriter. The generic
 * overload also passes a typed model through ViewData.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Radzen.Server;

public class RazorRenderer
{
    /// <summary>
    /// Must resolve IRazorPageActivator and every service the rendered pages inject. It becomes
    /// RequestServices on each created HttpContext.
    /// </summary>
    readonly IServiceProvider serviceProvider;

    public RazorRenderer(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task<string> RenderPageAsync<T>(Type type, T model)
    {
        // The as-cast yields null for a type that isn't an IRazorPage, and CreateInstance needs a
        // public parameterless constructor.
        var page = Activator.CreateInstance(type) as IRazorPage;
        var httpContext = new DefaultHttpContext
        {
            RequestServices = serviceProvider
        };
        var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
        var pageActivator = serviceProvider.GetRequiredService<IRazorPageActivator>();
        var output = new StringWriter();

        try
        {
            // A typed ViewDataDictionary<T> lets a page declared with @model T read the model as
            // T.
            var viewDataDictionary = new ViewDataDictionary<T>(new EmptyModelMetadataProvider(), new ModelStateDictionary())
            {
                Model = model
            };
            var viewContext = new ViewContext(
                actionContext,
                new NullView(),
                viewDataDictionary,
                new TempDataDictionary(httpContext, new NullDataProvider()),
                output,
                new HtmlHelperOptions());

            // Activation comes first so injected and context properties are set before
            // ExecuteAsync writes markup into output.
            pageActivator.Activate(page, viewContext);
            page.ViewContext = viewContext;

            await page.ExecuteAsync();

            return output.ToString();
        }
        finally
        {
            output?.Dispose();
        }
    }

    public async Task<string> RenderPageAsync(Type type)
    {
        var page = Activator.CreateInstance(type) as IRazorPage;
        var httpContext = new DefaultHttpContext
        {
            RequestServices = serviceProvider
        };
        var actionContext = new ActionContext(httpContext, new RouteData(), new ActionDescriptor());
        var pageActivator = serviceProvider.GetRequiredService<IRazorPageActivator>();
        var output = new StringWriter();

        try
        {
            // No model is set here, so ViewData.Model stays null for pages rendered through this
            // overload.
            var viewDataDictionary = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary());
            var viewContext = new ViewContext(
                actionContext,
                new NullView(),
                viewDataDictionary,
                new TempDataDictionary(httpContext, new NullDataProvider()),
                output,
                new HtmlHelperOptions());
            pageActivator.Activate(page, viewContext);
            page.ViewContext = viewContext;
            await page.ExecuteAsync();
            return output.ToString();
        }
        finally
        {
            output?.Dispose();
        }
    }

    /// <summary>
    /// Placeholder that ViewContext's constructor requires: empty path, and rendering it does
    /// nothing.
    /// </summary>
    class NullView : IView
    {
        public string Path => string.Empty;

        public Task RenderAsync(ViewContext context)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every render starts with empty temp data, and anything saved is discarded.
    /// </summary>
    class NullDataProvider : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context)
        {
            return new Dictionary<string, object>();
        }

        public void SaveTempData(HttpContext context, IDictionary<string, object> values)
        {
            // does nothing :)
        }
    }
}
