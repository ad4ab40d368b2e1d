using System.Text.RegularExpressions;

namespace Radzen.Design;

internal static class StringExtensions
{
    public static string GetNamespace(this string type)
    {
        // Returns everything before the last dot; a name with no dot makes LastIndexOf return -1
        // and Substring throw.
        return type.Substring(0, type.LastIndexOf("."));
    }

    public static string TagName(this string type)
    {
        // Strips generic arguments, so a type such as Foo<T> or Foo<Bar<T>> gives the tag Foo.
        return Regex.Replace(Template.Class(type), @"<.*>", "");
    }

    public static bool IsGeneric(this string type)
    {
        return type.Contains("<");
    }
}
