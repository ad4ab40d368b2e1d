/*
 * Property marker that JsonAttribute writes as "NestedProperty" with Value and Type entries.
 * AssemblyName and TagName are kept on the attribute but are not written to JSON. TagName is
 * worked out from Type through Template.Class each time it is read.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = true)]
    public class NestedPropertyAttribute : JsonAttribute
    {
        public string Value { get; set; }
        public string Type { get; set; }
        public string AssemblyName { get; set; }

        public string TagName => Template.Class(Type);

        protected override string Name => "NestedProperty";

        protected override IDictionary<string, string> Properties
        {
            get
            {
                return new Dictionary<string, string>()
                {
                    {"Value", Value},
                    {"Type", Type}
                };
            }
        }
    }
}
