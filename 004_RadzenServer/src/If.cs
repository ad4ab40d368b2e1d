/*
 * Models a conditional statement as a condition token plus then and else blocks.
 */
namespace Radzen.Server
{
    public class If : Statement
    {
        public override StatementKind Kind => StatementKind.If;

        public Token Condition { get; set; }

        public Block Then { get; set; }

        public Block Else { get; set; }
    }
}
