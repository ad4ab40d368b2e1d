/*
 * Statement model for an assignment, holding name and value tokens.
 */
namespace Radzen.Server
{
    public class Assignment : Statement
    {
        public override StatementKind Kind => StatementKind.Assignment;

        public Token Name { get; set; }

        public Token Value { get; set; }
    }
}
