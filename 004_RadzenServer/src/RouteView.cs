using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radzen.Server;

/// <summary>
/// Displays the specified page component, rendering it inside its layout 
/// and any further nested layouts.
/// </summary>
public class RouteView : IComponent
{
    /// <summary>
    /// Caches the page-type to layout lookup; a null result is cached too, so DefaultLayout is used
    /// for that page. ClearCache must run when page types are reloaded.
    /// </summary>
    private readonly static ConcurrentDictionary<Type, Type> layoutAttributeCache = new();
    private RenderHandle renderHandle;

    /// <summary>
    /// Gets or sets the <see cref="Microsoft.AspNetCore.Components.NavigationManager"/> providing current navigation state.
    /// </summary>
    [Inject]
    NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// Gets or sets the route data.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public RouteData RouteData { get; set; } = null!;
    
    /// <summary>
    /// Gets or sets the type to use as a default layout.
    /// </summary>
    [Parameter]
    public Type DefaultLayout { get; set; } = default!;

    /// <summary>
    /// Gets or sets a value indicating whether to render the layout.
    /// </summary>
    [Parameter]
    public bool RenderLayout { get; set; }

    /// <inheritdoc />
    public void Attach(RenderHandle renderHandle)
    {
        this.renderHandle = renderHandle;
    }

    public static void ClearCache() 
    {
        RouteView.layoutAttributeCache.Clear();
    }
    /// <inheritdoc />
    public Task SetParametersAsync(ParameterView parameters)
    {
        // Parameters are copied before validation; a missing RouteData throws here rather than
        // during rendering.
        parameters.SetParameterProperties(this);

        if (RouteData == null)
        {
            throw new InvalidOperationException($"The {nameof(RouteView)} component requires a non-null value for the parameter {nameof(RouteData)}.");
        }

        renderHandle.Render(Render);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Renders the page component inside its layout.
    /// </summary>
    protected virtual void Render(RenderTreeBuilder builder)
    {
        // The page's LayoutAttribute takes precedence; DefaultLayout only applies when the page
        // declares none.
        var layoutType = layoutAttributeCache.GetOrAdd(RouteData.PageType, type => type.GetCustomAttribute<LayoutAttribute>()?.LayoutType)
            ?? DefaultLayout;

        builder.OpenComponent<LayoutView>(0);

        if (RenderLayout)
        {
            builder.AddAttribute(1, nameof(LayoutView.Layout), layoutType);
        }
        else
        {
            // Without layout rendering the page is still wrapped, in a bare div, so the markup
            // keeps the same shape.
            builder.AddAttribute(1, nameof(LayoutView.Layout), typeof(EmptyLayout));
        }
        
        builder.AddAttribute(2, nameof(LayoutView.ChildContent), (RenderFragment)RenderPageWithParameters);
        builder.CloseComponent();
    }

    private void RenderPageWithParameters(RenderTreeBuilder builder)
    {
        builder.OpenComponent(0, RouteData.PageType);
        // Every route value shares sequence number 1 because they are emitted in the same place in
        // a loop.
        foreach (var kvp in RouteData.RouteValues)
        {
            builder.AddAttribute(1, kvp.Key, kvp.Value);
        }
        builder.CloseComponent();
    }
}
