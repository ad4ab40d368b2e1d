/*
 * Immutable value that pairs a component id with the text tokens rendered for it; the token
 * sequence is stored as given.
 */
namespace Radzen
{
    public readonly struct ComponentRenderedText
    {
        public ComponentRenderedText(int componentId, System.Collections.Generic.IEnumerable<string> tokens)
        {
            ComponentId = componentId;
            Tokens = tokens;
        }

        public int ComponentId { get; }

        public System.Collections.Generic.IEnumerable<string> Tokens { get; }
    }
}
