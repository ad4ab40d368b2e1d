/*
 * Contract for looking up property descriptors by a type name string.
 */
namespace Radzen.Design;

public interface IDesignTimeContext
{
    IEnumerable<PropertyDescriptor> GetProperties(string type);
}
