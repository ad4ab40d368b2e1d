namespace Radzen.Server
{
    public enum StatementKind
    {
        Assignment,
        CloseDialog,
        ContextMenu,
        Declaration,
        Do,
        Execute,
        For,
        ForEach,
        If,
        Invoke,
        Navigate,
        NavigateBack,
        Notify,
        OpenDialog,
        Switch,
        Tooltip,
        TryCatch,
        Using,
        While
    }

    [Flags]
    public enum MemberKind
    {
        Field = 1,
        Property = 2,
        Method = 4,
        All = Field | Property | Method
    }

    /// <summary>
    /// The editor's completion item kinds, numbered as the editor numbers them.
    /// </summary>
    public enum CompletionItemKind
    {
        Method = 0,
        Function = 1,
        Constructor = 2,
        Field = 3,
        Variable = 4,
        Class = 5,
        Struct = 6,
        Interface = 7,
        Module = 8,
        Property = 9,
        Event = 10,
        Operator = 11,
        Unit = 12,
        Value = 13,
        Constant = 14,
        Enum = 15,
        EnumMember = 16,
        Keyword = 17,
        Text = 18,
        Color = 19,
        File = 20,
        Reference = 21,
        Customcolor = 22,
        Folder = 23,
        TypeParameter = 24,
        User = 25,
        Issue = 26,
        Snippet = 27
    }

    public enum CompletionItemTag
    {
        Deprecated = 1
    }

    /// <summary>
    /// How tagged text becomes Markdown: as plain text, in italics, or with the first line, the
    /// rest or all of it as C# code.
    /// </summary>
    public enum MarkdownFormat
    {
        Default,
        Italicize,
        FirstLineAsCSharp,
        FirstLineDefaultRestCSharp,
        AllTextAsCSharp
    }
}
