/*
 * Fills a bound list component in the Razor intermediate tree with sample data when nothing is
 * bound, so the list has items to show. Render always removes a LoadData attribute if one exists.
 * Then, only if the component has a type argument but neither the data property nor TextProperty
 * is set, it sets TextProperty to "text" and binds a four-item anonymous array to the data
 * property. The data property name comes from the constructor and is "Data" by default.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using System.Collections.Generic;
using System.Linq;

namespace Radzen.Design
{
    public class BoundListRenderer : ComponentRenderer
    {
        private readonly string dataPropertyName;

        public BoundListRenderer(string dataPropertyName)
        {
            this.dataPropertyName = dataPropertyName;
        }

        public BoundListRenderer() : this("Data") { }

        public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
        {
            var attributes = component.FindDescendantNodes<ComponentAttributeIntermediateNode>();

            var itemType = component.FindDescendantNodes<ComponentTypeArgumentIntermediateNode>().FirstOrDefault();
            var loadDataAttr = attributes.FirstOrDefault(node => node.AttributeName == "LoadData");
            var textAttr = attributes.FirstOrDefault(node => node.AttributeName == "TextProperty");
            var bindAttr = attributes.FirstOrDefault(node => node.AttributeName == dataPropertyName);

            if (loadDataAttr != null)
            {
                // LoadData is removed whenever it is present, even when no sample data is added
                // below.
                component.Children.Remove(loadDataAttr);
            }

            // An existing binding or TextProperty leaves the component as the user wrote it, and
            // without a type argument nothing is added.
            if (itemType != null && bindAttr == null && textAttr == null)
            {
                SetProperty(component, CreateProperty(component, "TextProperty", "text", "System.String"));

                // Each anonymous item exposes a text member that matches the TextProperty value
                // "text" set above.
                var array = "new [] { new {text = \"Item 1\"}, new {text = \"Item 2\"}, new {text = \"Item 3\"}, new {text = \"Item 4\"} }";

                SetProperty(component, CreateBoundProperty(component, dataPropertyName, array, "System.Collections.IEnumerable"));
            }

            return reference;
        }
    }
}
