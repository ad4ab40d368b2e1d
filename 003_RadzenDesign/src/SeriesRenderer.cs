/*
 * Gives a chart series sample data when it has no Data attribute. The renderer builds a new
 * component of the same type name in Radzen.Blazor, binds Data to four quarterly items (Q1 at
 * 42000 through Q4 at 48000) and swaps it in for the original. Series that already have Data
 * anywhere below them are returned unchanged.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class SeriesRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        if (component.FindDescendantNodes<ComponentAttributeIntermediateNode>().FirstOrDefault(node => node.AttributeName == "Data") == null)
        {
            var data = "new [] { new {text = \"Q1\", value = 42000}, new {text = \"Q2\", value = 34000}, new {text = \"Q3\", value = 44000}, new {text = \"Q4\", value = 48000} }";
            var replacement = CreateComponent("Radzen.Blazor", component.TypeName);

            SetTypeArgument(replacement, "TItem");
            SetProperty(replacement, CreateBoundProperty(replacement, "Data", data, "System.Collections.Generic.IEnumerable<TItem>"));
            // ValueProperty and CategoryProperty name the value and text members of the sample
            // items.
            SetProperty(replacement, CreateProperty(replacement, "ValueProperty", "value", "System.String"));
            SetProperty(replacement, CreateProperty(replacement, "CategoryProperty", "text", "System.String"));

            return reference.Replace(replacement);
        }

        return reference;
    }
}
