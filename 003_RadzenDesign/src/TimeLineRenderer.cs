/*
 * Gives a timeline sample content when it has no Items child content. The renderer creates Items
 * holding two RadzenTimelineItem entries with Text "Item 1" and "Item 2", and adds it to the
 * component in place.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class TimeLineRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        // Because descendants are searched, an Items block anywhere below the component, not only
        // a direct child, suppresses the sample items.
        var itemsAttribute = component.FindDescendantNodes<ComponentChildContentIntermediateNode>().FirstOrDefault(node => node.AttributeName == "Items");
        if (itemsAttribute == null)
        {
            itemsAttribute = CreateChildContent("Items", "Microsoft.AspNetCore.Components.RenderFragment");

            var items = new[] { "Item 1", "Item 2" };

            foreach (var item in items)
            {
                var li = CreateComponent("Radzen.Blazor", "RadzenTimelineItem");
                SetProperty(li, CreateProperty(li, "Text", item, "System.String"));

                itemsAttribute.Children.Add(li);
            }

            component.Children.Add(itemsAttribute);
        }

        return reference;
    }
}
