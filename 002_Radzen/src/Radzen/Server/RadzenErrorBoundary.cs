/*
 * Once the base error boundary records an exception from its child content, shows a div with class
 * rz-error-boundary in place of that content. The div holds an "Error rendering" heading naming
 * TagName, followed by the exception message.
 */
using Microsoft.AspNetCore.Components;

namespace Radzen.Server;

public class RadzenErrorBoundary : ErrorBoundaryBase
{
    /// <summary>
    /// Gets or sets the name of the component.
    /// </summary>
    /// <value>The name of the component.</value>
    [Parameter]
    public string TagName { get; set; }

    /// <inheritdoc />
    protected override Task OnErrorAsync(Exception exception)
    {
        // The exception is not logged here; it appears through CurrentException in the rendered
        // markup.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (CurrentException == null)
        {
            builder.AddContent(0, ChildContent);
        }
        else
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rz-error-boundary");
            builder.OpenElement(4, "h5");
            builder.AddContent(5, "Error rendering " + TagName);
            builder.CloseElement();
            builder.AddContent(6, CurrentException.Message);
            builder.CloseElement();
        }
    }
}
