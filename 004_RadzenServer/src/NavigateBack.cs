/*
 * Statement for navigating back; it adds nothing beyond Kind and the inherited Offset and Length.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class NavigateBack : Statement
    {
        public override StatementKind Kind => StatementKind.NavigateBack;

    }
}
