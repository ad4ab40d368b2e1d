/*
 * Settable data for one transformation step. It holds a type and a condition, text fields, an
 * Each, and sequences of namespaces, include and exclude strings, packages and Files. Length, Line
 * and Column are strings, not numbers, and Overwrite starts false.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class TransformationAction
    {
        public string Condition { get; set; }

        public string Type { get; set; }

        public string Template { get; set; }

        public string Value { get; set; }

        public string Name { get; set; }

        public string Before { get; set; }
        public string After { get; set; }
        public Each Each { get; set; }
        public IEnumerable<string> Namespaces { get; set; }
        public IEnumerable<string> Include { get; set; }

        public IEnumerable<string> Exclude { get; set; }

        public IEnumerable<Package> Packages { get; set; }

        public string Selector { get; set; }

        public string To { get; set; }

        public string Length { get; set; }

        public string Line { get; set; }

        public string Column { get; set; }

        public IEnumerable<Files> Files { get; set; }

        public bool Overwrite { get; set; }
    }
}
