using System;
using Microsoft.AspNetCore.Components;

namespace Radzen.Server;

/// <summary>
/// Route changed event arguments.
/// </summary>
public class RouteChangedEventArgs
{
    /// <summary>
    /// Gets or sets the route component type.
    /// </summary>
    public Type Component { get; set; }

    /// <summary>
    /// Gets or sets the route component layout type.
    /// </summary>
    public Type Layout { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to render layout.
    /// </summary>
    public bool RenderLayout { get; set; }
}
