/*
 * Fills in placeholder text when a component has no child content and no Text attribute, or only a
 * blank one, using the component's tag name as its Text. The change is made on the component in
 * place, so the same reference is returned.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class TextRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        var textAttribute = FindProperty(component, node => node.AttributeName == "Text");
        if (component.ChildContents.FirstOrDefault() == null)
        {
            if (textAttribute == null || string.IsNullOrWhiteSpace(GetContent(textAttribute)))
            {
                SetProperty(component, CreateProperty(component, "Text", component.TagName, "System.String"));
            }
        }

        return reference;
    }
}
