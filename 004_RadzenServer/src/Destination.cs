/*
 * Holds a condition, a string-to-string rename map and a move string, with no logic.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Destination
    {
        public string Condition { get; set; }

        public IDictionary<string, string> Rename { get; set; }

        public string Move { get; set; }
    }
}
