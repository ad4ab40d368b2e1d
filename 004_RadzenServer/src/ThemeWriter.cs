/*
 * Rewrites theme CSS held as plain text by editing the declarations inside the first `:root { ...
 * }` block, found by regex. Each public method locates that block and parses its `name: value;`
 * declarations, keeping their offsets within the block body. AddVariable replaces a declaration or
 * appends one. Reset and RemoveVariable rebuild the whole body from the parsed declarations.
 * GetProperties reads back the names that start with `--rz`.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

namespace Radzen.Server
{
    public class ThemeWriter
    {
        public static string AddVariable(string css, string name, string value)
        {
            // The rule is created first so the later match is expected to succeed even for CSS
            // that has no `:root` block yet.
            css = EnsureRootRule(css);
            var rootRule = MatchRoot(css);

            var attributes = ParseRule(rootRule);

            CSSAttribute cssAttribute;

            if (attributes.TryGetValue(name, out cssAttribute))
            {
                // Attribute offsets are relative to the block body, so the body index is added.
                // Inserting the new text right after the old declaration before removing it keeps
                // the removal offsets valid. For example, with body index 7, Start 5 and Length 9,
                // the insert goes at 21 and then characters 12–20 are removed.
                css = css.Insert(rootRule.Groups[1].Index + cssAttribute.Start + cssAttribute.Length, $"{name}: {value};").Remove(rootRule.Groups[1].Index + cssAttribute.Start, cssAttribute.Length);
            }
            else
            {
                if (attributes.Any())
                {
                    cssAttribute = attributes.Values.Last();

                    // The new declaration goes on a new indented line after the declaration
                    // returned by Values.Last().
                    css = css.Insert(rootRule.Groups[1].Index + cssAttribute.Start + cssAttribute.Length, $"{Environment.NewLine}    {name}: {value};");
                }
                else
                {
                    // When the body has no declarations, the new one goes at the end of the body,
                    // before the closing brace.
                    css = css.Insert(rootRule.Groups[1].Index + rootRule.Groups[1].Length, $"    {name}: {value};{Environment.NewLine}");
                }
            }

            return css;
        }

        public static IDictionary<string, string> GetProperties(string css)
        {
            // Only declarations whose names start with `--rz` are returned, mapped from name to
            // value.
            return ParseRule(MatchRoot(css)).Where(a => a.Key.StartsWith("--rz")).ToDictionary(a => a.Key, a => a.Value.Value);
        }

        class CSSAttribute
        {
            public string Name { get; set; }

            public string Value { get; set; }

            public int Start { get; set; }

            public int Length { get; set; }
        }

        /// <summary>
        /// Each declaration must end with a semicolon to be found. A repeated name makes
        /// Dictionary.Add throw.
        /// </summary>
        static IDictionary<string, CSSAttribute> ParseRule(Match rule)
        {
            Dictionary<string, CSSAttribute> attributes = new Dictionary<string, CSSAttribute>();

            foreach (Match match in Regex.Matches(rule.Groups[1].Value, @"([-\w]+):\s*([^;]+);", RegexOptions.Multiline))
            {
                CSSAttribute attribute = new CSSAttribute() { Name = match.Groups[1].Value, Value = match.Groups[2].Value, Start = match.Index, Length = match.Length };
                attributes.Add(attribute.Name, attribute);
            }

            return attributes;
        }

        static string EnsureRootRule(string css)
        {
            var match = MatchRoot(css);

            if (match.Success)
            {
                return css;
            }

            // The doubled braces in the interpolated string produce a literal empty `:root {`
            // block.
            string rootRule = $":root {{{Environment.NewLine}}}";
            return $"{css}{Environment.NewLine}{rootRule}";
        }

        static Match MatchRoot(string css)
        {
            // Group 1 is the body up to the first closing brace. Only the first `:root` rule is
            // matched.
            return Regex.Match(css, $@":root\s*{{([^}}]*)}}", RegexOptions.Multiline);
        }

        public static string Reset(string css)
        {
            var rootRule = MatchRoot(css);

            if (rootRule.Success)
            {
                var attributes = ParseRule(rootRule);

                // The body is rebuilt from scratch, so text that is not a matched declaration is
                // dropped.
                StringBuilder final = new StringBuilder(Environment.NewLine);

                foreach (CSSAttribute cssAttribute in attributes.Values)
                {
                    if (!cssAttribute.Name.StartsWith("--rz"))
                    {
                        final.AppendLine($"    {cssAttribute.Name}: {cssAttribute.Value};");
                    }
                }

                // The rebuilt body is inserted after the old one and then the old range is
                // removed, so the start index stays valid.
                return css.Insert(rootRule.Groups[1].Index + rootRule.Groups[1].Length, final.ToString()).Remove(rootRule.Groups[1].Index, rootRule.Groups[1].Length);
            }

            return css;
        }

        public static string RemoveVariable(string css, string name)
        {
            var rootRule = MatchRoot(css);

            if (rootRule.Success)
            {
                var attributes = ParseRule(rootRule);

                StringBuilder final = new StringBuilder(Environment.NewLine);

                foreach (CSSAttribute cssAttribute in attributes.Values)
                {
                    // Every declaration with this exact name is skipped. If none matches, the body
                    // is still rewritten in the uniform four-space layout.
                    if (cssAttribute.Name != name)
                    {
                        final.AppendLine($"    {cssAttribute.Name}: {cssAttribute.Value};");
                    }
                }

                return css.Insert(rootRule.Groups[1].Index + rootRule.Groups[1].Length, final.ToString()).Remove(rootRule.Groups[1].Index, rootRule.Groups[1].Length);
            }

            return css;
        }
    }
}
