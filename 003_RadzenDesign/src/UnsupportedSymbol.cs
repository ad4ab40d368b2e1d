/*
 * Placeholder symbol carrying only Kind Unsupported plus the base name and accessibility.
 */
namespace Radzen.Design;

public class UnsupportedSymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Unsupported;
}
