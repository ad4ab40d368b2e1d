/*
 * Describes a field symbol; Kind is fixed to Field, which SymbolConverter reads to pick this
 * class.
 */
namespace Radzen.Design;

public class FieldSymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Field;

    public bool Injected { get; set; }
    public string Type { get; set; }

    public IEnumerable<SymbolData> Children { get; set; }
}
