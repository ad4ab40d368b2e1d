/*
 * Appends to a component node a ChildContent child that wraps a RadzenPlaceholder component node,
 * so the placeholder appears as that node's child content.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.CodeGeneration;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Radzen.Server.Components;

namespace Radzen.Server;

public static class RadzenPlaceholderInstantiator
{
    public static void InstantiateIn(ComponentIntermediateNode node)
    {
        // Child content typed as RenderFragment and bound to a descriptor named ChildContent,
        // whose metadata marks it as child content.
        var childContent = new ComponentChildContentIntermediateNode
        {
            TypeName = typeof(RenderFragment).FullName,
            BoundAttribute = new RadzenBoundAttributeDescriptor("ChildContent", new Dictionary<string, string> { ["Components.ChildContent"] = bool.TrueString }),
        };

        // The placeholder's descriptor gets the namespace of RadzenPlaceholder as its assembly
        // name.
        var child = new ComponentIntermediateNode
        {
            TagName = "RadzenPlaceholder",
            TypeName = typeof(RadzenPlaceholder).FullName,
            Component = new RadzenTagHelperDescriptor("RadzenPlaceholder", typeof(RadzenPlaceholder).Namespace)
        };

        childContent.Children.Add(child);

        // The node's existing children are kept, and the placeholder content is added after them.
        node.Children.Add(childContent);
    }
}
