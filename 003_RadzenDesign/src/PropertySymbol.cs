/*
 * Describes a property symbol; Kind is fixed to Property, which SymbolConverter reads to pick this
 * class.
 */
namespace Radzen.Design;

public class PropertySymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Property;

    public string Type { get; set; }
    public bool Injected { get; set; }

    public IEnumerable<SymbolData> Children { get; set; }
}
