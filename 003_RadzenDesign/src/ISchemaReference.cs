namespace Radzen.Design
{
    /// <summary>
    /// A reference from a REST method or property to a schema: a single schema or a collection of one.
    /// </summary>
    public interface ISchemaReference
    {
    }
}
