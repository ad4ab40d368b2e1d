/*
 * Statement model for a for loop: initializer, condition and incrementor tokens, plus the body
 * block.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class For : Statement
    {
        public override StatementKind Kind => StatementKind.For;

        public Token Initializer { get; set; }
        public Token Condition { get; set; }
        public Token Incrementor { get; set; }
        public Block Block { get; set; }
    }
}
