/*
 * Walks an assembly's symbols with Roslyn's visitor and records the display string of each type
 * that passes a filter. Control flows from VisitAssembly to the global namespace, through
 * VisitNamespace recursively, into VisitNamedType, which descends into nested types. Call Accept
 * on the assembly before reading GetExportedTypes.
 */
using System.Collections.Generic;

using Microsoft.CodeAnalysis;

namespace Radzen.Server;

class ExportedTypesCollector(bool onlyPublic) : SymbolVisitor
{
    /// <summary>
    /// Matched against the simple name, so a type named App in any namespace is skipped, along with
    /// its nested types.
    /// </summary>
    static readonly HashSet<string> ignored = new HashSet<string>(["TypeInference", "_Imports", "App"]);

    readonly bool onlyPublic = onlyPublic;
    readonly HashSet<string> _exportedTypes = new();

    public IEnumerable<string> GetExportedTypes()
    {
        // Returns the live set rather than a copy.
        return _exportedTypes;
    }

    public override void VisitAssembly(IAssemblySymbol symbol)
    {
        symbol.GlobalNamespace.Accept(this);
    }

    public override void VisitNamespace(INamespaceSymbol symbol)
    {
        foreach (var member in symbol.GetMembers())
        {
            member.Accept(this);
        }
    }

    bool IsAccessible(INamedTypeSymbol symbol)
    {
        if (ignored.Contains(symbol.Name))
        {
            return false;
        }

        // With onlyPublic false, every non-ignored type passes regardless of accessibility.
        if (!onlyPublic)
        {
            return true;
        }

        if (symbol.DeclaredAccessibility == Accessibility.Public)
        {
            return true;
        }

        return false;
    }

    public override void VisitNamedType(INamedTypeSymbol type)
    {
        if (!IsAccessible(type))
        {
            return;
        }

        // A type that is already recorded is not walked again.
        if (!_exportedTypes.Add(type.ToString()))
        {
            return;
        }

        // Nested types are reached only through an accepted container, so with onlyPublic a public
        // type inside an internal one is never recorded.
        var nestedTypes = type.GetTypeMembers();
        if (nestedTypes.IsDefaultOrEmpty)
        {
            return;
        }

        foreach (var member in nestedTypes)
        {
            member.Accept(this);
        }
    }
}
