/*
 * Treats symbols as equal by Name alone, except that two methods with different type parameter or
 * parameter counts are unequal, keeping overloads apart. The hash uses only Name, which stays
 * consistent with that rule.
 */
using System.Diagnostics.CodeAnalysis;

namespace Radzen.Design;

public class SymbolDataEqualityComparer : IEqualityComparer<SymbolData>
{
    public bool Equals(SymbolData x, SymbolData y)
    {
        if (x is MethodSymbol xm && y is MethodSymbol ym && (xm.TypeParameters?.Count != ym.TypeParameters?.Count || xm.Parameters?.Count != ym.Parameters?.Count))
            return false;
        return x.Name == y.Name;
    }

    public int GetHashCode([DisallowNull] SymbolData obj)
    {
        return HashCode.Combine(obj.Name);
    }
}
