/*
 * Statement model for a do loop, holding its body block and condition token.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class Do : Statement
    {
        public override StatementKind Kind => StatementKind.Do;

        public Block Block { get; set; }
        public Token Condition { get; set; }
    }
}
