/*
 * Single-use property attribute holding a Target name, set by PersistIn.
 */
namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
    public class PersistAttribute : System.Attribute
    {
        public string Target { get; set; }
    }
}
