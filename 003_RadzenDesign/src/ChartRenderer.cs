/*
 * Makes sure a chart has at least one series at design time. When no descendant component's type
 * name contains "Series", it adds a line series with sample quarterly data into the chart's child
 * content, creating that child content first if it is missing. The reference is returned unchanged
 * in every case.
 */
using System.Linq;
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design
{
    public class ChartRenderer : ComponentRenderer
    {
        public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
        {
            // Matching is by substring, so any component type with Series in its name counts, at
            // any depth.
            var seriesComponents = component.FindDescendantNodes<ComponentIntermediateNode>().Where(node => node.TypeName.Contains("Series"));

            var childContent = component.FindDescendantNodes<ComponentChildContentIntermediateNode>().FirstOrDefault();

            if (!seriesComponents.Any())
            {
                if (childContent == null)
                {
                    childContent = CreateChildContent("ChildContent", "Microsoft.AspNetCore.Components.RenderFragment");

                    component.Children.Add(childContent);
                }

                var series = CreateComponent("Radzen.Blazor", "Radzen.Blazor.RadzenLineSeries<TItem>");
                
                var data = "new [] { new {text = \"Q1\", value = 42000}, new {text = \"Q2\", value = 34000}, new {text = \"Q3\", value = 44000}, new {text = \"Q4\", value = 48000} }";

                SetTypeArgument(series, "TItem", null);

                SetProperty(series, CreateBoundProperty(series, "Data", data, "System.Collections.Generic.IEnumerable<TItem>"));
                
                // "value" and "text" name the members of the anonymous sample items, so each
                // quarter plots its number against its label.
                SetProperty(series, CreateProperty(series, "ValueProperty", "value", "System.String"));
                SetProperty(series, CreateProperty(series, "CategoryProperty", "text", "System.String"));
                
                childContent.Children.Add(series);
            }

            return reference;
        }
    }
}
