/*
 * Pairs a condition string with a sequence of TransformationAction entries; there is no logic.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Transformation
    {
        public string Condition { get; set; }

        public IEnumerable<TransformationAction> Actions { get; set; }
    }
}
