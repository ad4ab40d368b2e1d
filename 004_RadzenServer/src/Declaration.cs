/*
 * Statement model for a variable declaration: one type token shared by a list of variables, each
 * with a name token, a value token and its own Offset and Length.
 */
using System;
using System.Collections.Generic;

namespace Radzen.Server
{
    public class Declaration : Statement
    {
        public override StatementKind Kind => StatementKind.Declaration;

        public Token Type { get; set; }
        public IList<Variable> Variables { get; set; }
    }

    public class Variable
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public Token Name { get; set; }
        public Token Value { get; set; }
    }
}
