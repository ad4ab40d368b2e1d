using System.Collections.Immutable;
using System.Reflection;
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
    /// Turns Roslyn's tagged text into Markdown. Lines are split at line-break parts; C# lines go into
    /// a csharp code block, other lines are escaped and end with two spaces before a line break.
    /// </summary>
    public static class Markdown
    {
        const string CodeBlock = "```";

        public static void TaggedTextToMarkdown(ImmutableArray<TaggedText> taggedParts, StringBuilder stringBuilder, FormattingOptions formattingOptions, MarkdownFormat markdownFormat, out bool endsWithLineBreak)
        {
            var newLine = formattingOptions.NewLine;
            var lines = new List<string> { "" };

            foreach (var part in taggedParts)
            {
                if (part.Tag == TextTags.LineBreak)
                {
                    lines.Add("");
                }
                else
                {
                    lines[^1] += part.Text;
                }
            }

            string Code(IEnumerable<string> code) => $"{CodeBlock}csharp{newLine}{string.Join(newLine, code)}{newLine}{CodeBlock}";
            string Text(IEnumerable<string> text) => string.Join("  " + newLine, text.Select(Escape));

            stringBuilder.Append(markdownFormat switch
            {
                MarkdownFormat.AllTextAsCSharp => Code(lines),
                MarkdownFormat.FirstLineAsCSharp => Code(lines.Take(1)) + (lines.Count > 1 ? newLine + Text(lines.Skip(1)) : ""),
                MarkdownFormat.FirstLineDefaultRestCSharp => Text(lines.Take(1)) + (lines.Count > 1 ? newLine + Code(lines.Skip(1)) : ""),
                MarkdownFormat.Italicize => string.Join("  " + newLine, lines.Select(line => line.Length > 0 ? $"_{Escape(line)}_" : line)),
                _ => Text(lines)
            });

            // The text ends with a line break when its last part was one, outside a code block.
            endsWithLineBreak = lines.Count > 1 && lines[^1].Length == 0 && markdownFormat != MarkdownFormat.AllTextAsCSharp && markdownFormat != MarkdownFormat.FirstLineDefaultRestCSharp;
        }

        public static bool StartsWithNewline(ImmutableArray<TaggedText> taggedParts)
        {
            return !taggedParts.IsDefaultOrEmpty && taggedParts[0].Tag == TextTags.LineBreak;
        }

        private const string Escaped = "\\`*_[]<>";

        private static string Escape(string text) => string.Concat(text.Select(c => Escaped.Contains(c) ? "\\" + c : c.ToString()));
    }

    /// <summary>
    /// Orders exported providers by the Before and After names of their ExtensionOrder attributes.
    /// Providers keep their given order where no attribute orders them, and a cycle leaves the
    /// providers in it in their given order.
    /// </summary>
    public static class ExportOrderExtensions
    {
        public static IEnumerable<T> Sort<T, TAttribute>(this IEnumerable<T> providers, Func<TAttribute, string> nameOf) where TAttribute : Attribute
        {
            var nodes = providers.Select(provider =>
            {
                var type = provider.GetType();
                var attribute = type.GetCustomAttributes<TAttribute>().FirstOrDefault();

                return (provider, name: attribute == null ? null : nameOf(attribute), orders: type.GetCustomAttributes<ExtensionOrderAttribute>().ToList());
            }).ToList();

            // For every provider, the indexes of the providers that must come before it.
            var before = nodes.Select(node => new HashSet<int>()).ToList();

            for (var i = 0; i < nodes.Count; i++)
            {
                for (var j = 0; j < nodes.Count; j++)
                {
                    if (nodes[j].name == null || i == j)
                    {
                        continue;
                    }

                    if (nodes[i].orders.Any(order => order.Before == nodes[j].name))
                    {
                        before[j].Add(i);
                    }

                    if (nodes[i].orders.Any(order => order.After == nodes[j].name))
                    {
                        before[i].Add(j);
                    }
                }
            }

            var done = new bool[nodes.Count];
            var result = new List<T>();

            while (result.Count < nodes.Count)
            {
                var next = Enumerable.Range(0, nodes.Count).Where(i => !done[i] && before[i].All(j => done[j])).DefaultIfEmpty(Array.IndexOf(done, false)).First();

                done[next] = true;
                result.Add(nodes[next].provider);
            }

            return result;
        }
    }
}
