using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp;

namespace Radzen.Design
{
    /// <summary>
    /// Name and text helpers for generated code; code-generation scripts reference this assembly
    /// through it.
    /// </summary>
    public static class Template
    {
        private static readonly char[] separators = new[] { ' ', '_', '-', '.' };

        /// <summary>
        /// The class part of a full type name: the namespace is dropped, generic arguments stay,
        /// so "Radzen.Blazor.RadzenDataGrid&lt;TItem&gt;" gives "RadzenDataGrid&lt;TItem&gt;".
        /// </summary>
        public static string Class(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return typeName;
            }

            var generic = typeName.IndexOf('<');
            var head = generic < 0 ? typeName : typeName.Substring(0, generic);

            return typeName.Substring(head.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// A type name for any text: separators are removed and every word starts upper case, so
        /// "order details" gives "OrderDetails"; a leading digit keeps its '_', so "1st order" gives
        /// "_1stOrder".
        /// </summary>
        public static string Type(string name) => ToCandidateIdentifier(PascalCase(ToCandidateIdentifier(name), true, false));

        /// <summary>
        /// Upper-cases the first letter. With removeSeparators, spaces, '_', '-' and '.' split the
        /// text into words that are joined, each starting upper case; with lowerRest the other
        /// letters of each word become lower case.
        /// </summary>
        public static string PascalCase(this string name, bool removeSeparators = true, bool lowerRest = false)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            var words = removeSeparators ? name.Split(separators, StringSplitOptions.RemoveEmptyEntries) : new[] { name };

            return string.Concat(words.Select(word => char.ToUpperInvariant(word[0]) + (lowerRest ? word.Substring(1).ToLowerInvariant() : word.Substring(1))));
        }

        /// <summary>
        /// Lower-cases the first letter, so "OrderID" gives "orderID" and "2Orders" gives "2orders".
        /// </summary>
        public static string CamelCase(this string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            var index = name.TakeWhile(c => !char.IsLetter(c)).Count();

            return index < name.Length ? name.Substring(0, index) + char.ToLowerInvariant(name[index]) + name.Substring(index + 1) : name;
        }

        /// <summary>
        /// A name usable as a C# variable: a keyword gets the '@' prefix.
        /// </summary>
        public static string Variable(string name)
        {
            return SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;
        }

        /// <summary>
        /// Replaces every character that cannot stand in an identifier with '_' and puts '_' before
        /// a leading digit, so "Order ID" gives "Order_ID" and "1st" gives "_1st".
        /// </summary>
        public static string ToCandidateIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            var result = new string(name.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());

            return char.IsDigit(result[0]) ? "_" + result : result;
        }

        /// <summary>
        /// Indents every non-empty line by four spaces a level.
        /// </summary>
        public static string Indent(string text, int levels)
        {
            var indent = new string(' ', Math.Max(levels, 0) * 4);
            var lines = text.Split('\n');

            return string.Join("\n", lines.Select(line => line.TrimEnd('\r').Length > 0 ? indent + line : line));
        }

        /// <summary>
        /// The element type of a collection type without its namespace: "ICollection&lt;App.Order&gt;"
        /// and "Order[]" give "Order".
        /// </summary>
        public static string ExtractClrType(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return type;
            }

            var match = Regex.Match(type, "<(.+)>$");
            var element = match.Success ? match.Groups[1].Value : type.TrimEnd('[', ']', '?');

            return Class(element.Trim());
        }

        /// <summary>
        /// True when the code-generation model asks for a data grid with an inline form.
        /// </summary>
        public static bool DataGridWithForm(dynamic model)
        {
            return model is IDictionary<string, object> values && values.TryGetValue("DataGridWithForm", out var value) && value is true;
        }

        /// <summary>
        /// Removes every character that cannot stand in an identifier, white space included.
        /// </summary>
        public static string TrimAll(string value)
        {
            return value == null ? null : new string(value.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        }
    }
}
