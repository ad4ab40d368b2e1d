/*
 * Statement model for navigation, carrying only its list of arguments.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Radzen.Server
{
    public class Navigate : Statement
    {
        public override StatementKind Kind => StatementKind.Navigate;
        public IList<Argument> Arguments { get; set; }
    }
}
