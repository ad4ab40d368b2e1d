/*
 * Models a context-menu statement: the event-arguments token, a list of items and a callback
 * block. The item list, each item and the callback carry their own Offset and Length. Each item
 * holds its settings as a list of Option name/value pairs.
 */
using System;
using System.Collections.Generic;

namespace Radzen.Server
{
    public class ContextMenu : Statement
    {
        public override StatementKind Kind
        {
            get
            {
                return StatementKind.ContextMenu;
            }
        }

        public Token EventArgs { get; set; }
        public ContextMenuItems Items { get; set; }
        public ContextMenuCallback Callback { get; set; }
    }

    public class ContextMenuCallback
    {
        public int Offset { get; set; }
        public int Length { get; set; }

        public Block Block { get; set; }
    }

    public class ContextMenuItems
    {
        public int Offset { get; set; }
        public int Length { get; set; }

        public IList<ContextMenuItem> Items { get; set; }
    }

    public class ContextMenuItem
    {
        public int Offset { get; set; }
        public int Length { get; set; }
        public IList<Option> Options { get; set; }
    }
}
