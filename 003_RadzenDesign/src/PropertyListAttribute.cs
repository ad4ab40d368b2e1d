/*
 * Property marker that JsonAttribute writes as "PropertyList" with one Property entry. Unlike the
 * picker markers, AllowMultiple defaults to false, so a property can carry only one of these.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class PropertyListAttribute : JsonAttribute
    {
        public string Property { get; set; }

        protected override string Name => "PropertyList";

        protected override IDictionary<string, string> Properties
        {
            get
            {
                return new Dictionary<string, string>()
                {
                    {"Property", Property}
                };
            }
        }
    }
}
