/*
 * Holds include and exclude string arrays, a rename map, Destination entries, a condition, an Each
 * and a move string, with no logic.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Rule
    {
        public string[] Include { get; set; }

        public string[] Exclude { get; set; }

        public IDictionary<string,string> Rename { get; set; }

        public IEnumerable<Destination> Destination { get; set; }

        public string Condition { get; set; }

        public Each Each { get; set; }

        public string Move { get; set; }
    }
}
