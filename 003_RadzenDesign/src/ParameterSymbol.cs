/*
 * Describes a parameter symbol with its type name, optional flag and nested child symbols.
 */
namespace Radzen.Design;

public class ParameterSymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Parameter;

    public string Type { get; set; }
    public bool Optional { get; set; }
    public IEnumerable<SymbolData> Children { get; set; }
}
