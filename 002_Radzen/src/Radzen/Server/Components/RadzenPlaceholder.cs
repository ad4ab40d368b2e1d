/*
 * Renders one empty div carrying the rz-placeholder CSS class. The component declares no
 * parameters and renders no child content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radzen.Server.Components
{
    /// <summary>
    /// RadzenPlaceholder component.
    /// </summary>
    public class RadzenPlaceholder : ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rz-placeholder");
            builder.CloseElement();
        }
    }
}
