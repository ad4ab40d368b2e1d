using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Radzen.Server;

/// <summary>
/// A component that supplies route data corresponding to the current navigation state.
/// </summary>
public class StaticRouter : Router
{
    /// <summary>
    /// Gets or sets the type to use as a default layout.
    /// </summary>
    [Parameter]
    public Type Layout { get; set; } = default!;

    /// <summary>
    /// Page type to show; when it is null, Layout itself is rendered as the page.
    /// </summary>
    [Parameter]
    public Type Page { get; set; } = default!;

    public override Task SetParametersAsync(ParameterView parameters)
    {
        parameters.SetParameterProperties(this);

        // The base Router renders only on route events; this variant renders once from parameters,
        // always with layout enabled.
        if (Layout != null || Page != null)
        {
            Render(Layout, Page, true);
        }

        return Task.CompletedTask;
    }
}
