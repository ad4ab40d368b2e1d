/*
 * Describes a stretch of source by offset and length, with its statements.
 */
namespace Radzen.Server
{
    using System.Collections.Generic;

    public class Block
    {
        public int Offset { get; set; }

        public int Length { get; set; }

        public IList<Statement> Statements { get; set; }
    }
}
