/*
 * Builds position-tagged text tokens from Roslyn syntax nodes and tokens, passing each span start
 * through a caller-supplied offset mapping.
 */
namespace Radzen.Server
{
    using Microsoft.CodeAnalysis;
    using System;

    public class Token
    {
        public int Offset { get; set; }

        public int Length { get; set; }

        public string Value { get; set; }

        public static Token From(SyntaxNode expression, Func<int, int> offset)
        {
            // A null node yields the marker Offset -1, Length 0, Value null instead of throwing.
            if (expression == null)
            {
                return new Token()
                {
                    Offset = -1,
                    Length = 0,
                    Value = null,
                };
            }

            // Only the start goes through the mapping; Length is the raw span length, so SpanStart
            // 25 with offset x => x - 10 gives Offset 15.
            return new Token()
            {
                Offset = offset(expression.SpanStart),
                Length = expression.Span.Length,
                Value = expression.ToString()
            };
        }

        public static Token From(SyntaxToken token, Func<int, int> offset)
        {
            return new Token()
            {
                Offset = offset(token.SpanStart),
                Length = token.Span.Length,
                Value = token.ToString()
            };
        }
    }
}
