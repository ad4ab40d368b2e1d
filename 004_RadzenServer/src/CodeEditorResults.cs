namespace Radzen.Server
{
    /// <summary>
    /// The overloads of the call around a position, with the one and the parameter being typed.
    /// </summary>
    public class SignatureHelpResponse
    {
        public IEnumerable<SignatureHelpItem> Signatures { get; set; } = [];
        public int ActiveSignature { get; set; }
        public int ActiveParameter { get; set; }
    }

    public class SignatureHelpItem
    {
        public string Label { get; set; }
        public string Documentation { get; set; }
        public IEnumerable<SignatureHelpParameter> Parameters { get; set; }
    }

    public class SignatureHelpParameter
    {
        public string Label { get; set; }
        public string Documentation { get; set; }
    }

    /// <summary>
    /// An error or warning of a file as an editor marker: 1-based lines and columns, and the
    /// severity 8 for an error, 4 for a warning.
    /// </summary>
    public class DiagnosticResult
    {
        public int Severity { get; set; }
        public string Message { get; set; }
        public string Code { get; set; }
        public int StartLineNumber { get; set; }
        public int StartColumn { get; set; }
        public int EndLineNumber { get; set; }
        public int EndColumn { get; set; }
    }
}
