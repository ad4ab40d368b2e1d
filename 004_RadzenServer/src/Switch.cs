/*
 * Switch statement model: the switched expression token and its cases. Each Case is a Block that
 * adds its label tokens.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Switch : Statement
    {
        public override StatementKind Kind => StatementKind.Switch;

        public Token Expression { get; set; }
        public IList<Case> Cases { get; set; }
    }

    public class Case : Block
    {
        public IList<Token> Labels { get; set; }
    }
}
