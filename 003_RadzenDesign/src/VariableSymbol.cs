/*
 * Describes a variable symbol with its type name and nested child symbols.
 */
namespace Radzen.Design;

public class VariableSymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Variable;

    public string Type { get; set; }
    public IEnumerable<SymbolData> Children { get; set; }
}
