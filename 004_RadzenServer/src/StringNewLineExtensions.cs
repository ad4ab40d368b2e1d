/*
 * Converts every line break in a string to the host's newline; null passes through.
 */
using System;
using System.Text.RegularExpressions;

namespace Radzen.Server
{
    internal static class StringNewLineExtensions
    {
        public static string NormalizeLineEndings(this string value)
        {
            if (value == null)
            {
                return null;
            }

            // Pairs come before single characters in the pattern, so \r\n yields one newline, not
            // two.
            return Regex.Replace(value, "\\r\\n|\\n\\r|\\n|\\r", Environment.NewLine, RegexOptions.Compiled);
        }
    }
}
