/*
 * Simple name-and-type pair with no behaviour of its own.
 */
namespace Radzen.Design
{
    public class PropertyDescriptor
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
