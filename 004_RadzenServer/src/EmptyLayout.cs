/*
 * Renders a layout that wraps the page body in one div with the rz-empty-layout class and adds no
 * other markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radzen.Server;

/// <summary>
/// Radzen empty layout.
/// </summary>
public class EmptyLayout : LayoutComponentBase
{
    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rz-empty-layout");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
