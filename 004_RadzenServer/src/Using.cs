/*
 * Statement model for a using block: the resource expression token and the body block.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class Using : Statement
    {
        public override StatementKind Kind => StatementKind.Using;

        public Block Block { get; set; }
        public Token Expression { get; set; }
    }
}
