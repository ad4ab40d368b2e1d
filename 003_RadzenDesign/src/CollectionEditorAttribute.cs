using System;
using System.Collections.Generic;

namespace Radzen.Design
{
    /// <summary>
    /// Nested type name for component property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class CollectionEditorAttribute : JsonAttribute
    {
        /// <summary>
        /// Nested type name.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Property to use for visual representation.
        /// </summary>
        public string Display { get; set; }

        /// <inheritdoc />
        protected override string Name => "CollectionEditor";

        /// <inheritdoc />
        protected override IDictionary<string, string> Properties => new Dictionary<string, string>
        {
            {"Type", Type},
            {"Display", Display}
        };
    }
}
