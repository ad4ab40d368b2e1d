/*
 * Statement that holds its content as a plain string Value rather than tokens.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class Execute : Statement
    {
        public override StatementKind Kind => StatementKind.Execute;

        public string Value { get; set; }
    }
}
