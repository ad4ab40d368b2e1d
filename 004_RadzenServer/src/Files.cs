/*
 * Pairs a condition string with sequences of include and exclude strings; TransformationAction
 * holds a sequence of these.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Files
    {
        public string Condition { get; set; }

        public IEnumerable<string> Include { get; set; }

        public IEnumerable<string> Exclude { get; set; }
    }
}
