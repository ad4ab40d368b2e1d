/*
 * Statement model for closing a dialog, holding its result as a token.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class CloseDialog : Statement
    {
        public override StatementKind Kind => StatementKind.CloseDialog;

        public Token Result { get; set; }
    }
}
