/*
 * Walks Razor intermediate nodes and writes one JSON object per directive attribute parameter to
 * the shared writer. Each object holds the name, the location fields, the value and the bound
 * parameter's type name, plus a custom flag when the constructor asked for one.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Microsoft.AspNetCore.Razor.Language;
using System.Text.Json;
using System.Linq;

namespace Radzen.Server;

internal partial class TagHelperDirectiveAttributeParameterIntermediateNodeVisitor : IntermediateNodeWalker
{
    private readonly Utf8JsonWriter writer;
    private readonly string source;
    private readonly SourceSpan span;
    private readonly bool custom;
    private readonly int line;

    public TagHelperDirectiveAttributeParameterIntermediateNodeVisitor(Utf8JsonWriter writer, string source, SourceSpan span, bool custom, int line)
    {
        this.writer = writer;
        this.source = source;
        this.span = span;
        this.custom = custom;
        this.line = line;
    }

    public override void VisitTagHelperDirectiveAttributeParameter(TagHelperDirectiveAttributeParameterIntermediateNode node)
    {
        writer.WriteStartObject();

        writer.WriteString("name", node.OriginalAttributeName);

        // Location sits between name and value, so each object's properties appear in the order
        // name, location, value, custom, type.
        WriteLocation(node);

        // A node with no children gets bool.TrueString, the text "True", as its value.
        if (node.Children.Any())
        {
            writer.WriteString("value", TokenVisitor.Serialize(node.Children));
        }
        else
        {
            writer.WriteString("value", bool.TrueString);
        }

        if (custom)
        {
            writer.WriteBoolean("custom", true);
        }

        writer.WriteString("type", node.BoundAttributeParameter.TypeName);

        writer.WriteEndObject();
    }
}
