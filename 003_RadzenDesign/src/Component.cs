namespace Radzen.Design
{
    /// <summary>
    /// Intermediate representation of an instance of a component.
    /// </summary>
    public class Component
    {
        /// <summary>
        /// Path in the component tree.
        /// </summary>
        public int[] Path { get; set; }

        /// <summary>
        /// .NET type name. Empty for HTML elements.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// HTML tag name. Empty for Razor components.
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// Location in source code - start line.
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Location in source code - start offset.
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// Location in source code - length.
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Child components.
        /// </summary>
        public Component[] Children { get; set; }

        /// <summary>
        /// Properties with their locations in source.
        /// </summary>
        public Property[] Properties { get; set; }

        /// <summary>
        /// Type arguments (for generic components) - TItem="Value"
        /// </summary>
        public Property[] TypeArguments { get; set; }

        /// <summary>
        /// Razor regions in the component.
        /// </summary>
        public string[] Regions { get; set; }
    }
}
