/*
 * Models a try statement as a guarded block, its catch clauses and a finally block.
 */
namespace Radzen.Server
{
    using System.Collections.Generic;

    public class TryCatch : Statement
    {
        public override StatementKind Kind => StatementKind.TryCatch;

        public Block Block { get; set; }

        public IList<CatchClause> Catches { get; set; }

        public Block Finally { get; set; }
    }

    /// <summary>
    /// A catch clause is itself a Block, adding its exception declaration and filter.
    /// </summary>
    public class CatchClause : Block
    {
        public Token Declaration { get; set; }

        public CatchFilter Filter { get; set; }
    }

    /// <summary>
    /// A filter keeps its own offset and length next to a declaration token.
    /// </summary>
    public class CatchFilter
    {
        public int Offset { get; set; }

        public int Length { get; set; }

        public Token Declaration { get; set; }
    }
}
