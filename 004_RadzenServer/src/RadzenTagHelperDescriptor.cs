/*
 * Minimal component-kind TagHelperDescriptor with a name, an assembly name and an empty list of
 * bound attributes.
 */
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server;

public class RadzenTagHelperDescriptor : TagHelperDescriptor
{
    public RadzenTagHelperDescriptor(string name, string assemblyName) : base(TagHelperConventions.ComponentKind)
    {
        Name = name;
        AssemblyName = assemblyName;
        BoundAttributes = [];
    }
}
