/*
 * Option list used by Notify, OpenDialog and Tooltip: its own span plus name/value token options.
 * Context-menu items use Option directly.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Radzen.Server
{
    public class OptionList
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public IList<Option> Options { get; set; }
    }

    public class Option
    {
        public int Offset { get; set; }
        public int Length { get; set; }            
        public Token Name { get; set; }
        public Token Value { get; set; }
    }
}
