/*
 * Carries Roslyn compilation diagnostics as an exception and rebuilds its message from them each
 * time Message is read.
 */
using Microsoft.CodeAnalysis;
using System.Runtime.Loader;

namespace Radzen.Server;

class CompilationFailedException : Exception
{
    private readonly IEnumerable<Diagnostic> errors;

    public CompilationFailedException(IEnumerable<Diagnostic> errors)
    {
        this.errors = errors;
    }

    public override string Message
    {
        get
        {
            var message = new System.Text.StringBuilder();

            // Diagnostics are compared by their text, so identical lines print once; with no
            // diagnostics the message is empty.
            foreach (var error in errors.Select(diagnostic => diagnostic.ToString()).Distinct())
            {
                message.AppendLine(error);
            }

            return message.ToString();
        }
    }
}
