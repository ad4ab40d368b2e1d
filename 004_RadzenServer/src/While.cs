/*
 * Statement model for a while loop: its condition token and body block.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class While : Statement
    {
        public override StatementKind Kind => StatementKind.While;

        public Block Block { get; set; }
        public Token Condition { get; set; }
    }
}
