/*
 * Swaps the alternate directory separator for the primary one, so on Windows a/b becomes a\b. On
 * Unix both separators are '/', and null stays null.
 */
using System.IO;

namespace Radzen.Server
{
    internal static class StringPathExtensions
    {
        public static string AsHostPath(this string value)
        {
            if (value == null)
            {
                return null;
            }

            return value.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }
    }
}
