/*
 * Holds per-set data gathered from Roslyn symbols and syntax, and gives design-time database
 * entries value equality on name, connection string and type.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Text;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Radzen.Design;

namespace Radzen.Server;

public class DbSet
{
    public string Name { get; set; }
    public string MetadataName { get; set; }
    public ITypeSymbol Type { get; set; }
    public string Service { get; set; }
    public IEnumerable<Radzen.Design.Relation> Relations { get; set; }
    public Microsoft.CodeAnalysis.SyntaxReference SyntaxReference { get; set; }
    public SemanticModel Model { get; set; }
}


public class DatabaseEqualityComparer : IEqualityComparer<Radzen.Design.Database>
{
    public bool Equals(Radzen.Design.Database x, Radzen.Design.Database y)
    {
        // Both arguments must be non-null because their members are read directly; entries
        // differing only in other members count as equal.
        return x.Name == y.Name && x.ConnectionString == y.ConnectionString && x.Type == y.Type;
    }

    public int GetHashCode([DisallowNull] Radzen.Design.Database obj)
    {
        // Hashes the same three members Equals compares, so equal entries land in the same bucket.
        return HashCode.Combine(obj.Name, obj.ConnectionString, obj.Type);
    }
}
