/*
 * Builds the attribute text of a component tag. Values given by the caller come first, then the
 * component's own source properties that the caller did not name. Caller keys are excluded from
 * the second pass even when their value is empty, so an empty value drops that attribute entirely.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Radzen.Design
{
    /// <summary>
    /// Extension methods for the <see cref="Component" /> class.
    /// </summary>
    public static class ComponentExtensions
    {
        private static void RenderPropertiesExcept(Component component, IList<string> except, StringBuilder sb)
        {
            // Keeps only properties with a source location and a known non-fragment type; a null
            // Type fails the == false check. Ordering by Start keeps source order.
            var properties = component.Properties.Where(property => property.Start >= 0 && property.Line >= 0 && property.Type?.Contains("RenderFragment") == false && !except.Contains(property.Name))
                                              .OrderBy(p => p.Start)
                                              .ToList();
            if (sb.Length > 0 && properties.Count > 0)
            {
                sb.Append(' ');
            }

            for (int i = 0; i < properties.Count; i++)
            {
                var property = properties[i];

                // A null Sep falls back to a double quote, so the original quoting is reused when
                // it is known.
                var sep = property.Sep ?? "\"";

                sb.Append(property.Name);
                sb.Append('=');
                sb.Append(sep);
                sb.Append(property.Value);
                sb.Append(sep);
                if (i < properties.Count - 1) {
                    sb.Append(' ');
                }
            }
        }

        public static string RenderProperties(this Component component, IDictionary<string, string> properties)
        {
            var sb = new StringBuilder();

            var except = new List<string>();

            var i = 0;

            foreach (var p in properties)
            {
                var key = p.Key;
                var value = p.Value;

                except.Add(key);

                if (!string.IsNullOrEmpty(value))
                {
                    i++;

                    sb.Append(key);
                    sb.Append('=');
                    sb.Append('"');
                    sb.Append(value);
                    sb.Append('"');

                    // Example: {Value="a", Name="b"} gives Value="a" Name="b", with the space
                    // added only after the first pair.
                    if (i < properties.Count) {
                        sb.Append(' ');
                    }
                }
            }

            RenderPropertiesExcept(component, except, sb);

            return sb.ToString();
        }
    }
}
