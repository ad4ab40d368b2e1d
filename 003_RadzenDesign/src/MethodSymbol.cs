/*
 * Describes a method symbol with its parameters, type parameters and result type, and builds a
 * display Signature from their names.
 */
using System.Text;

namespace Radzen.Design;

public class MethodSymbol : SymbolData
{
    public override SymbolKind Kind => SymbolKind.Method;

    public IList<ParameterSymbol> Parameters { get; set; }
    public IList<TypeParameterSymbol> TypeParameters { get; set; }
    public string Result { get; set; }
    /// <summary>
    /// Built as Name, then &lt;names&gt; only when type parameters exist, then parameter names in
    /// parentheses; e.g. Get with type parameter T and parameters id, key gives
    /// Get&lt;T&gt;(id,key). Types are left out, and Parameters must be non-null.
    /// </summary>
    public string Signature
    {
        get
        {
            var builder = new StringBuilder();

            builder.Append(Name);
            if (TypeParameters?.Any() == true)
            {
                builder
                    .Append('<')
                    .AppendJoin(",", TypeParameters.Select(p => p.Name))
                    .Append('>');
            }

            builder
                .Append('(')
                .AppendJoin(",", Parameters.Select(p => p.Name))
                .Append(')');

            return builder.ToString();
        }
    }
    public ServiceType ServiceType { get; set; }
}
