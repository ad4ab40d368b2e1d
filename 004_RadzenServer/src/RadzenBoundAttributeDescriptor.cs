/*
 * Minimal default-kind BoundAttributeDescriptor whose name and metadata are set straight from its
 * constructor arguments.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server;

public class RadzenBoundAttributeDescriptor : BoundAttributeDescriptor
{
    public RadzenBoundAttributeDescriptor(string name, Dictionary<string, string> metadata) : base(TagHelperConventions.DefaultKind)
    {
        Name = name;
        Metadata = metadata;
    }
}
