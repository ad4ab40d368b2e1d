/*
 * Names the six symbol kinds SymbolConverter maps to concrete classes.
 */
namespace Radzen.Design;

public enum SymbolKind
{
    Property,
    Field,
    Method,
    Unsupported,
    Parameter,
    Variable
}
