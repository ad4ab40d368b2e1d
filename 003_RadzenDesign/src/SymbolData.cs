/*
 * Base for serialized symbols; each subclass fixes Kind, which SymbolConverter dispatches on.
 */
namespace Radzen.Design;

public abstract class SymbolData
{
    public abstract SymbolKind Kind { get; }
    public string Name { get; set; }
    public string Accessibility { get; set; }
}
