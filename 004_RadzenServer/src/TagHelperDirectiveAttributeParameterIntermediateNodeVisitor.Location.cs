/*
 * Writes where a directive attribute parameter sits in the source as the JSON numbers "start" (its
 * column), "line" and "length", plus "sep" when its value is not double-quoted. The name is found
 * by an ordinal search inside the element's span. When the name is absent, nothing is written.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Microsoft.AspNetCore.Razor.Language;
using System.Text.Json;
using System.Linq;

namespace Radzen.Server;

internal partial class TagHelperDirectiveAttributeParameterIntermediateNodeVisitor
{
    public TagHelperDirectiveAttributeParameterIntermediateNodeVisitor(Utf8JsonWriter writer, string source, SourceSpan span, int line) : this(writer, source, span, false, line)
    {
    }

    /// <summary>
    /// The parameter, e.g. "@bind:event", is looked up by name inside the element's span; the
    /// location covers the name, "=", the quotes and the value.
    /// </summary>
    private void WriteLocation(TagHelperDirectiveAttributeParameterIntermediateNode node)
    {
        var name = node.OriginalAttributeName;
        // Limits the search to text that exists. A span at 90 of length 20 in 100 characters
        // searches only 10; a length of zero or less skips the search.
        var length = Math.Min(span.Length, source.Length - span.AbsoluteIndex);
        var start = length > 0 ? source.IndexOf(name, span.AbsoluteIndex, length, StringComparison.Ordinal) : -1;

        if (start < 0)
        {
            return;
        }

        // The column counts from the character after the previous newline. A name at 4 with the
        // newline at 1 gives 4 - 2 = 2.
        var lineStart = start == 0 ? 0 : source.LastIndexOf('\n', start - 1) + 1;
        var lines = source.Substring(span.AbsoluteIndex, start - span.AbsoluteIndex).Count(c => c == '\n');

        writer.WriteNumber("start", start - lineStart);
        writer.WriteNumber("line", span.LineIndex + lines + line);

        var value = node.Children.OfType<HtmlContentIntermediateNode>().FirstOrDefault()?.Source;
        var end = start + name.Length;

        if (value != null)
        {
            // The character before the value decides the separator. A double quote writes none, a
            // single quote is written, and anything else writes an empty sep and adds nothing to
            // the end.
            var quote = source.Substring(value.Value.AbsoluteIndex - 1, 1);

            if (quote != "\"" && quote != "'")
            {
                quote = "";
            }

            if (quote != "\"")
            {
                writer.WriteString("sep", quote);
            }

            end = value.Value.AbsoluteIndex + value.Value.Length + quote.Length;
        }

        writer.WriteNumber("length", end - start);
    }
}
