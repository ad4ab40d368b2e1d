/*
 * Walks Razor intermediate nodes and, for each directive attribute, writes one complete JSON
 * object to a shared Utf8JsonWriter. Each object carries a location, the name, the serialized
 * value, a type and optional flags. The writer must already be positioned where objects are
 * allowed, such as inside an array. Locations come from the raw source text, and a line offset is
 * added to each line index.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Microsoft.AspNetCore.Razor.Language;
using System.Text.Json;
using System.Linq;

namespace Radzen.Server;

internal class TagHelperDirectiveAttributeIntermediateNodeVisitor : IntermediateNodeWalker
{
    private readonly Utf8JsonWriter writer;
    private readonly string source;
    private readonly bool bindable;
    private readonly bool custom;
    private readonly string type;
    private readonly int line;

    public TagHelperDirectiveAttributeIntermediateNodeVisitor(Utf8JsonWriter writer, string source, bool bindable, string type, bool custom, int line)
    {
        this.writer = writer;
        this.source = source;
        this.bindable = bindable;
        this.type = type;
        this.custom = custom;
        this.line = line;
    }

    public TagHelperDirectiveAttributeIntermediateNodeVisitor(Utf8JsonWriter writer, string source, bool bindable, int line) : this(writer, source, bindable, null, false, line)
    {
    }

    private void WriteLocation(TagHelperDirectiveAttributeIntermediateNode node)
    {
        var span = node.Source ?? node.Children.OfType<HtmlContentIntermediateNode>().FirstOrDefault()?.Source;

        if (span != null)
        {
            // The character just before the value span is taken as the opening quote; any other
            // character means the value is unquoted. This requires the span to start at index 1 or
            // later.
            var quote = this.source.Substring(span.Value.AbsoluteIndex - 1, 1);

            var name = node.OriginalAttributeName;

            if (quote != "\"" && quote != "'")
            {
                quote = "";
            }

            // Take a 5-character name, double quotes and a value starting at character 10. Start
            // is 10 − 7 = 3, the start of the name. For a 1-character value, length is 1 + 8 = 9,
            // which covers the name, '=', both quotes and the value.
            writer.WriteNumber("start", span.Value.CharacterIndex - (name + "=" + quote).Length);
            writer.WriteNumber("line", span.Value.LineIndex + this.line);

            // sep is written only for single quotes or an empty quote, so an object with no sep
            // means double quotes.
            if (quote != "\"")
            {
                writer.WriteString("sep", quote);
            }

            writer.WriteNumber("length", span.Value.Length + (name + "=" + quote + quote).Length);
        }
    }

    public override void VisitTagHelperDirectiveAttribute(TagHelperDirectiveAttributeIntermediateNode node)
    {
        writer.WriteStartObject();

        WriteLocation(node);

        writer.WriteString("name", node.OriginalAttributeName);

        writer.WriteString("value", TokenVisitor.Serialize(node.Children));

        // An explicit type overrides the bound attribute's type name, and custom is emitted only
        // when no explicit type was given.
        if (type == null)
        {
            if (custom)
            {
                writer.WriteBoolean("custom", true);
            }
            writer.WriteString("type", node.BoundAttribute.TypeName);
        }
        else
        {
            writer.WriteString("type", type);
        }

        if (bindable)
        {
            writer.WriteBoolean("bindable", true);
        }

        writer.WriteEndObject();
    }
}
