/*
 * Adds placeholder child items to a list component in the Razor intermediate tree when it has
 * neither a Data attribute nor Items child content. Render creates an Items render fragment and
 * adds two components of the constructor's itemType, with Text set to "Item 1" and "Item 2". When
 * typeArgument is given, it copies the list's first type argument onto each item. Subclasses
 * choose the item component type.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using System.Linq;

namespace Radzen.Design
{
    public abstract class UnboundListRenderer : ComponentRenderer
    {
        private readonly string itemType;
        private readonly string typeArgument;

        public UnboundListRenderer(string itemType, string typeArgument = null)
        {
            this.itemType = itemType;
            this.typeArgument = typeArgument;
        }

        public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
        {
            var itemsAttr = component.FindDescendantNodes<ComponentChildContentIntermediateNode>().FirstOrDefault(node => node.AttributeName == "Items");
            var bindAttr = component.FindDescendantNodes<ComponentAttributeIntermediateNode>().FirstOrDefault(node => node.AttributeName == "Data");
            var itemTypeArg = component.FindDescendantNodes<ComponentTypeArgumentIntermediateNode>().FirstOrDefault();

            // Existing Data or Items means the user's content stays as written, and a type
            // argument is required even when typeArgument is null.
            if (bindAttr == null && itemsAttr == null && itemTypeArg != null)
            {
                itemsAttr = CreateChildContent("Items", "Microsoft.AspNetCore.Components.RenderFragment");
                // The text of the list's type argument, reused as each item's typeArgument value.
                var content = GetContent(itemTypeArg);

                foreach(var text in new[] {"Item 1", "Item 2"})
                {
                    var item = CreateComponent("Radzen.Blazor", itemType);
                    if (typeArgument != null)
                    {
                        SetTypeArgument(item, typeArgument, content);
                    }

                    SetProperty(item, CreateProperty(item, "Text", text, "System.String"));

                    itemsAttr.Children.Add(item);
                }

                // Items is attached only after all its child items have been added.
                component.Children.Add(itemsAttr);
            }

            return reference;
        }
    }
}
