/*
 * Model of a method: its name, the list of statements it holds and its Offset and Length.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Method
    {
        public string Name { get; set; }
        public IList<Statement> Statements { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
    }
}
