/*
 * Statement model for a tooltip, holding the element and text tokens plus an option list.
 */
using System.Text.Json;

namespace Radzen.Server
{
    public class Tooltip : Statement
    {
        public override StatementKind Kind
        {
            get
            {
                return StatementKind.Tooltip;
            }
        }

        public Token Element { get; set; }
        public Token Text { get; set; }
        public OptionList Options { get; set; }
    }
}
