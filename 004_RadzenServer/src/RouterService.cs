using System;
using Microsoft.AspNetCore.Components;

namespace Radzen.Server;

/// <summary>
/// Configures routing for Blazor.
/// </summary>
public class RouterService
{
    /// <summary>
    /// Raised when route changes.
    /// </summary>
    public event EventHandler<RouteChangedEventArgs> RouteChanged;

    /// <summary>
    /// Raises a route change for the specified component and layout.
    /// </summary>
    /// <param name="component">Route component type.</param>
    /// <param name="defaultLayout">Route layout type.</param>
    /// <param name="renderLayout">Specifies whether to render layout.</param>
    public void Route(Type component, Type defaultLayout, bool renderLayout)
    {
        // Synchronous; subscribed routers re-render before this returns. With no subscribers
        // nothing happens.
        RouteChanged?.Invoke(this, new RouteChangedEventArgs { Component = component, Layout = defaultLayout, RenderLayout = renderLayout });
    }
}
