using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Radzen.Server;

internal static class TextChanges
{
    public static async Task<IEnumerable<LinePositionSpanTextChange>> GetAsync(Document document, Document oldDocument)
    {
        var changes = await document.GetTextChangesAsync(oldDocument);
        return Convert(await oldDocument.GetTextAsync(), changes);
    }

    public static LinePositionSpanTextChange Convert(SourceText oldText, TextChange change)
    {
        var span = change.Span;
        var newText = change.NewText;
        string preserveLineEnding = string.Empty, preserveLineEndingEnd = string.Empty;

        if (newText.Length > 0)
        {
            // New text starting with '\n' right after an old '\r' would split the pair, so the
            // span starts one character earlier and '\r' is prepended. For example, span 10..12
            // with '\r' at 9 becomes 9..12.
            if (span.Start > 0 && newText[0] == '\n' && oldText[span.Start - 1] == '\r')
            {
                span = TextSpan.FromBounds(span.Start - 1, span.End);
                preserveLineEnding = "\r";
            }

            // This is the mirror case: new text ending in '\r' just before an old '\n' widens the
            // span by one and appends '\n'.
            if (span.End < oldText.Length && newText[newText.Length - 1] == '\r' && oldText[span.End] == '\n')
            {
                span = TextSpan.FromBounds(span.Start, span.End + 1);
                preserveLineEndingEnd = "\n";
            }
        }

        return new LinePositionSpanTextChange
        {
            NewText = preserveLineEnding + newText + preserveLineEndingEnd,
            Span = span
        };
    }

    /// <summary>
    /// Descending span order means applying the changes one after another leaves the offsets of the
    /// ones not yet applied valid.
    /// </summary>
    public static IEnumerable<LinePositionSpanTextChange> Convert(SourceText oldText, IEnumerable<TextChange> changes) => changes
        .Where(change => !change.NewText.StartsWith("#pragma") && !change.NewText.StartsWith("#line"))
        .OrderByDescending(change => change.Span)
        .Select(change => Convert(oldText, change));
}

public class LinePositionSpanTextChange
{
    public string NewText { get; set; }
    public TextSpan Span { get; set; }
}
