/*
 * Statement model for a notification whose settings come as an option list.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class Notify : Statement
    {
        public override StatementKind Kind => StatementKind.Notify;

        public OptionList Options { get; set; }
    }
}
