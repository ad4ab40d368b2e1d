using System.Collections.Immutable;
using System.Text;
using Microsoft.CodeAnalysis;

namespace Radzen.Server
{
    /// <summary>
    /// Formatting settings of the Markdown the editor shows.
    /// </summary>
    public class FormattingOptions
    {
        public string NewLine { get; set; } = "\n";
    }

    /// <summary>
    /// Turns Roslyn's tagged text into Markdown.
    /// </summary>
    public static class Markdown
    {
        // Filled by the code editor issue (6).
        public static void TaggedTextToMarkdown(ImmutableArray<TaggedText> taggedParts, StringBuilder stringBuilder, FormattingOptions formattingOptions, MarkdownFormat markdownFormat, out bool endsWithLineBreak) => throw new NotImplementedException();

        public static bool StartsWithNewline(ImmutableArray<TaggedText> taggedParts) => throw new NotImplementedException();
    }

    /// <summary>
    /// Orders exported providers by the Before and After names of their ExtensionOrder attribute.
    /// </summary>
    public static class ExportOrderExtensions
    {
        // Filled by the code editor issue (6).
        public static IEnumerable<T> Sort<T, TAttribute>(this IEnumerable<T> providers, Func<TAttribute, string> nameOf) where TAttribute : Attribute => throw new NotImplementedException();
    }
}
