/*
 * Adds char overloads of StartsWith, EndsWith, IndexOf and LastIndexOf that take a
 * StringComparison. An ordinal comparison goes to the built-in char overload, and any other
 * comparison goes to the string overload with the character made into a one-character string.
 */
using System;

namespace Radzen;

static class StringComparisonExtensions
{
    public static bool StartsWith(this string value, char c, StringComparison comparison)
    {
        // The char overloads compare ordinally, so culture-aware and ignore-case modes, including
        // OrdinalIgnoreCase, need the string overload instead.
        if (comparison != StringComparison.Ordinal)
        {
            return value.StartsWith(c.ToString(), comparison);
        }

        return value.StartsWith(c);
    }

    public static bool EndsWith(this string value, char c, StringComparison comparison)
    {
        if (comparison != StringComparison.Ordinal)
        {
            return value.EndsWith(c.ToString(), comparison);
        }

        return value.EndsWith(c);
    }

    public static int IndexOf(this string value, char c, int startIndex, StringComparison comparison)
    {
        if (comparison != StringComparison.Ordinal)
        {
            return value.IndexOf(c.ToString(), startIndex, comparison);
        }

        return value.IndexOf(c, startIndex);
    }

    /// <summary>
    /// Only count positions are searched from startIndex, so startIndex 2 with count 3 checks
    /// indices 2 to 4.
    /// </summary>
    public static int IndexOf(this string value, char c, int startIndex, int count, StringComparison comparison)
    {
        if (comparison != StringComparison.Ordinal)
        {
            return value.IndexOf(c.ToString(), startIndex, count, comparison);
        }

        return value.IndexOf(c, startIndex, count);
    }

    public static int LastIndexOf(this string value, char c, StringComparison comparison)
    {
        if (comparison != StringComparison.Ordinal)
        {
            return value.LastIndexOf(c.ToString(), comparison);
        }

        return value.LastIndexOf(c);
    }
}
