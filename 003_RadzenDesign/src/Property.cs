/*
 * Plain data holders with no logic. Property carries position fields (Line, Start, Length), a
 * value or values, type details, attributes and nested child components. PropertyAttribute groups
 * a named list of Property objects.
 */
namespace Radzen.Design
{
    public class Property
    {
        public int Line { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public string Value { get; set; }
        public string[] Values { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string[] TypeArguments { get; set; }
        public PropertyAttribute[] Attributes { get; set; }
        public Component[] Children { get; set; }
        public bool Bindable { get; set; }
        public string Sep { get; set; }
        public string Default { get; set; }
        public bool Custom { get; set; }
    }

    public class PropertyAttribute
    {
        public string Name { get; set; }
        public Property[] Properties { get; set; }
    }
}
