/*
 * Carries one completion request: document uri, trigger kind, typed character, source text, cursor
 * as an offset or a 1-based line and column, and a kind that can limit it to C#.
 */
using Microsoft.CodeAnalysis.Completion;

namespace Radzen.Server
{
    public class CompletionRequest
    {
        public string Uri { get; set; }

        public int Trigger { get; set; }

        public string Character { get; set; }

        public int Offset { get; set; }

        public int Line { get; set; }
        public int Column { get; set; }

        public string Source { get; set; }

        public string Kind { get; set; }

        public CompletionTrigger GetCompletionTrigger(bool includeTriggerCharacter)
        {
            // Only trigger 2 with a non-empty character yields an insertion trigger.
            if (Trigger == 2 && includeTriggerCharacter && !string.IsNullOrEmpty(Character))
            {
                return CompletionTrigger.CreateInsertionTrigger(Character[0]);
            }

            return CompletionTrigger.Invoke;
        }
    }
}
