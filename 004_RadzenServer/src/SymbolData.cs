using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace Radzen.Server
{
    /// <summary>
    /// Base of all symbol kinds; Kind is fixed per subclass and drives JSON dispatch.
    /// </summary>
    public abstract class SymbolData
    {
        public abstract SymbolKind Kind { get; }

        public string Name { get; set; }
    }

    public class UnsupportedSymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Unsupported;
    }

    public class MethodSymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Method;
        public IList<ParameterSymbol> Parameters { get; set; }
        public IList<TypeParameterSymbol> TypeParameters { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// Name, optional type parameters and parameter names, e.g. "Get&lt;T&gt;(id,name)"; throws
        /// when Parameters is null.
        /// </summary>
        public string Signature
        {
            get
            {
                var result = new StringBuilder();
                result.Append(Name);
                if (TypeParameters?.Any() == true)
                {
                    result.Append('<').AppendJoin(",", TypeParameters.Select(p => p.Name)).Append('>');
                }
                result.Append('(').AppendJoin(",", Parameters.Select(p => p.Name)).Append(')');
                return result.ToString();
            }
        }
    }

    public class VariableSymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Variable;

        public string Type { get; set; }

        public IEnumerable<SymbolData> Children { get; set; }
    }

    public class ParameterSymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Parameter;

        public string Type { get; set; }
        public bool Optional { get; set; }

        public IEnumerable<SymbolData> Children { get; set; }
    }

    public class TypeParameterSymbol
    {
        public string Name { get; set; }
    }

    public class FieldSymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Field;
        public bool Injected { get; set; }
        public string Type { get; set; }

        public IEnumerable<SymbolData> Children { get; set; }
    }

    public class PropertySymbol : SymbolData
    {
        public override SymbolKind Kind => SymbolKind.Property;

        public string Type { get; set; }
        public bool Injected { get; set; }

        public IEnumerable<SymbolData> Children { get; set; }
    }

    public class SymbolDataEqualityComparer : IEqualityComparer<SymbolData>
    {
        /// <summary>
        /// Methods must match in type-parameter and parameter counts before names are compared; a
        /// null list counts differently from an empty one. Other kinds compare by name alone.
        /// </summary>
        public bool Equals(SymbolData x, SymbolData y)
        {
            // A method and a non-method with the same name are equal here.
            if (x is MethodSymbol m && y is MethodSymbol m2)
            {
                if ((m.TypeParameters?.Count) != (m2.TypeParameters?.Count))
                {
                    return false;
                }
                if ((m.Parameters?.Count) != (m2.Parameters?.Count))
                {
                    return false;
                }
            }

            return x.Name == y.Name;
        }

        public int GetHashCode([DisallowNull] SymbolData obj)
        {
            // Hashes only Name, consistent with Equals since equal symbols always share a name.
            return HashCode.Combine(obj.Name);
        }
    }

    public enum SymbolKind
    {
        Property,
        Field,
        Method,
        Unsupported,
        Parameter,
        Variable,
    }
}
