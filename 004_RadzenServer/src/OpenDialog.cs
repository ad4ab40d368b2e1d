/*
 * Models an open-dialog statement: the page type argument, a title argument, an option list and
 * named parameters held as name/value token pairs. It also records how the result is taken: a
 * string, an async flag and declaration or assignment invoke results. The parameter list and each
 * parameter carry their own Offset and Length.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class OpenDialogParameters
    {
        public int Offset { get; set; }
        public int Length { get; set; }        
        public IList<OpenDialogParameter> Parameters { get; set; }
    }

    public class OpenDialogParameter
    {
        public int Offset { get; set; }
        public int Length { get; set; }        
        public Token Name { get; set; }
        public Token Value { get; set; }
    }

    public class OpenDialog : Statement
    {
        public override StatementKind Kind => StatementKind.OpenDialog;

        public TypeArgument Page { get; set; }
        public string Result { get; set; }
        public bool Async { get; set; }
        public OpenDialogParameters Parameters { get; set; }
        public Argument Title { get; set; }
        public InvokeResult Declaration { get; set; }
        public InvokeResult Assignment { get; set; }
        public OptionList Options { get; set; }
    }
}
