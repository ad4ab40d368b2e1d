/*
 * Renders a page and layout when RouterService raises a route-change event, not from the browser
 * URL. Injecting RouterService subscribes OnRouteChanged, and Dispose removes that handler. Attach
 * stores the render handle and builds a fixed authenticated principal named admin. If the injected
 * AuthenticationStateProvider has a private securityService field with a Principal property,
 * Attach sets that principal there by reflection. Render wraps a RouteView in a cascading
 * authentication state built from the same principal, so it depends on Attach having run first.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using System.Reflection;

namespace Radzen.Server;

/// <summary>
/// A component that supplies route data corresponding to the current navigation state.
/// </summary>
public class Router : IComponent, IDisposable
{
    private RenderHandle renderHandle;
    private RouterService? routerService;
    private AuthenticationState authenticationState = default!;

    /// <summary>
    /// Gets or sets the service for listening navigations to configure components.
    /// </summary>
    [Inject]
    public RouterService RouterService
    {
        get => routerService!;
        // The handler is attached as soon as the service is assigned by injection, before Attach
        // runs.
        set
        {
            routerService = value;

            routerService.RouteChanged += OnRouteChanged;
        }
    }

    /// <summary>
    /// Gets or sets the <see cref="Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider"/>.
    /// </summary>
    [Inject]
    public AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

    void OnRouteChanged(object? sender, RouteChangedEventArgs args)
    {
        Render(args.Layout, args.Component, args.RenderLayout);
    }

    /// <summary>
    /// Updates the view of the application within the current view.
    /// </summary>
    protected void Render(Type layout, Type component, bool renderLayout)
    {
        // When component is null, the layout type itself is rendered as the page inside
        // EmptyLayout. For example, Route(null, typeof(MainLayout), true) renders MainLayout
        // wrapped in EmptyLayout.
        var pageType = component ?? layout;
        // This only becomes RouteView's DefaultLayout, so a LayoutAttribute on the page type takes
        // precedence when renderLayout is true.
        var layoutType = component == null || layout == null ? typeof(EmptyLayout) : layout;

        // Route values are always empty, so the page receives no route parameters.
        var routeValues = new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>());

        var routeData = new RouteData(pageType, routeValues);

        renderHandle.Render(builder =>
        {
            builder.OpenComponent<CascadingValue<Task<AuthenticationState>>>(0);
            // Every render cascades the same completed task, which holds the principal created in
            // Attach.
            builder.AddAttribute(1, nameof(CascadingValue<Task<AuthenticationState>>.Value), Task.FromResult(authenticationState));
            builder.AddAttribute(2, nameof(CascadingValue<Task<AuthenticationState>>.ChildContent), (RenderFragment)(builder =>
            {
                builder.OpenComponent<RouteView>(0);
                builder.AddAttribute(1, nameof(RouteView.RouteData), routeData);
                builder.AddAttribute(2, nameof(RouteView.DefaultLayout), layoutType);
                builder.AddAttribute(3, nameof(RouteView.RenderLayout), renderLayout);
                builder.CloseComponent();
            }));
            builder.CloseComponent();
        });
    }

    /// <inheritdoc />
    public void Attach(RenderHandle renderHandle)
    {
        this.renderHandle = renderHandle;

        var principal = new ClaimsPrincipal();
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, "admin"),
            new Claim(ClaimTypes.Email, "admin")
        }, IdentityConstants.ApplicationScheme);
        principal.AddIdentity(identity);

        authenticationState = new AuthenticationState(principal);

        // Attach reads the AuthenticationStateProvider property, so the provider must already be
        // injected when Attach is called.
        var securityService = AuthenticationStateProvider.GetType()
            .GetField("securityService", BindingFlags.Instance | BindingFlags.NonPublic);

        if (securityService != null)
        {
            var service = securityService.GetValue(AuthenticationStateProvider);
            var principalProperty = service.GetType().GetProperty("Principal");

            if (principalProperty != null)
            {
                principalProperty.SetValue(service, authenticationState.User);
            }
        }
    }

    /// <inheritdoc />
    public virtual Task SetParametersAsync(ParameterView parameters)
    {
        // Incoming parameters are ignored, so this component renders only when a route-change
        // event arrives.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (routerService != null)
        {
            routerService.RouteChanged -= OnRouteChanged;
        }
    }
}
