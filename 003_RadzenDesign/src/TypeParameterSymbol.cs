/*
 * Holds only a type parameter name; MethodSymbol.Signature joins these names.
 */
namespace Radzen.Design;

public class TypeParameterSymbol
{
    public string Name { get; set; }
}
