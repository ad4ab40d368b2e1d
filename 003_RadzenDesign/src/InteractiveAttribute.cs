/*
 * Class-level marker that JsonAttribute writes with the name "Interactive" and a single Selector
 * entry. That entry is always written, even when Selector is unset.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class InteractiveAttribute : JsonAttribute
    {
        public string Selector { get; set; }
        protected override string Name => "Interactive";

        protected override IDictionary<string, string> Properties
        {
            get
            {
                return new Dictionary<string, string>()
                {
                    {"Selector", Selector}
                };
            }
        }
    }
}
