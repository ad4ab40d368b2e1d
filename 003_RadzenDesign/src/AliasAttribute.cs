using System;
using System.Collections.Generic;

namespace Radzen.Design
{
    /// <summary>
    /// Alias for component property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class AliasAttribute : JsonAttribute
    {
        /// <summary>
        /// Name.
        /// </summary>
        public string Value { get; set; }

        /// <inheritdoc />
        protected override string Name => "Alias";

        /// <inheritdoc />
        protected override IDictionary<string, string> Properties => new Dictionary<string, string>
        {
            {"Value", Value}
        };
    }
}
