/*
 * Property marker that JsonAttribute writes with the name "IconPicker"; its Properties dictionary
 * is empty, so no properties array is written.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = true)]
    public class IconPickerAttribute : JsonAttribute
    {
        protected override string Name => "IconPicker";

        protected override IDictionary<string, string> Properties
        {
            get
            {
                return new Dictionary<string, string>()
                {
                };
            }
        }
    }
}
