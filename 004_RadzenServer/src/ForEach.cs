/*
 * Statement model for a foreach loop: element type and identifier tokens, the iterated expression
 * and the body block.
 */
using System;
using System.Text.Json;

namespace Radzen.Server
{
    public class ForEach : Statement
    {
        public override StatementKind Kind => StatementKind.ForEach;

        public Token Type { get; set; }
        public Token Identifier { get; set; }
        public Token Expression { get; set; }
        public Block Block { get; set; }
    }
}
