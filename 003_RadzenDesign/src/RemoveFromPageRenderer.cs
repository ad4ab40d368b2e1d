/*
 * Renders a component by removing it from its parent's children, so nothing is output for it, and
 * returns the same reference unchanged.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class RemoveFromPageRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        var parent = reference.Parent;

        parent.Children.Remove(component);

        return reference;
    }
}
