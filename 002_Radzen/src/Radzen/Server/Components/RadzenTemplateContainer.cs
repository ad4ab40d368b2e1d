using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radzen.Server.Components
{
    /// <summary>
    /// RadzenTemplateContainer component.
    /// </summary>
    public class RadzenTemplateContainer<TItem> : ComponentBase
    {
        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        [Parameter(CaptureUnmatchedValues = true)]
        public IDictionary<string, object>? Attributes { get; set; }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>The template.</value>
        [Parameter]
        public RenderFragment<TItem>? Template { get; set; }
        
        /// <summary>
        /// Passed to Generator so types it cannot build are resolved from DI.
        /// </summary>
        [Inject]
        IServiceProvider ServiceProvider { get; set; } = default!;
        
        /// <summary>
        /// Gets or sets the line. Can be used to initialize template based on line number.
        /// </summary>
        /// <value>The line.</value>
        [Parameter]
        public int Line { get; set; }

        /// <summary>
        /// Gets or sets the column. Can be used to initialize template based on column number.
        /// </summary>
        /// <value>The column.</value>
        [Parameter]
        public int Column { get; set; }

        /// <summary>
        /// Gets or sets the path. Can be used to initialize template based on hierarchy path.
        /// </summary>
        /// <value>The path.</value>
        [Parameter]
        public string Path { get; set; }

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            var css = new List<string>();
            var attributes = Attributes != null ? new Dictionary<string, object>(Attributes) : new Dictionary<string, object>();

            // A caller's class is kept and rz-template-container appended after it.
            if (attributes.TryGetValue("class", out var value))
            {
                css.Add($"{value}");
            }

            css.Add("rz-template-container");

            // Writes into a copy, so the caller's dictionary keeps its own class.
            attributes["class"] = string.Join(" ", css);

            builder.AddMultipleAttributes(1, attributes);

            if (Template != null)
            {
                // A fresh Generator per render makes new sample data each time, though the number
                // cycle stays shared.
                var generator = new Generator(ServiceProvider);
                builder.AddContent(2, Template(generator.Instantiate<TItem>()));
            }

            builder.CloseElement();
        }
    }
}
