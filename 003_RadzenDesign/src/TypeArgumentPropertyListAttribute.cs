/*
 * Property attribute that passes its name and a single Argument entry to the JsonAttribute base.
 */
namespace Radzen.Design;

[AttributeUsage(AttributeTargets.Property)]
public class TypeArgumentPropertyListAttribute : JsonAttribute
{
    public string Argument { get; set; }

    protected override string Name { get { return "TypeArgumentPropertyList"; } }

    /// <summary>
    /// A new dictionary is built on each read, and it holds Argument even when that is null.
    /// </summary>
    protected override IDictionary<string, string> Properties { get { return new Dictionary<string, string>() { { "Argument", Argument } }; } }
}
