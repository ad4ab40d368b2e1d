/*
 * Property marker that JsonAttribute writes with the name "PathPicker"; its Properties dictionary
 * is empty, so no properties array is written.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = true)]
    public class PathPickerAttribute : JsonAttribute
    {
        protected override string Name => "PathPicker";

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
