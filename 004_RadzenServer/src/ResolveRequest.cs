/*
 * Request payload carrying one completion item to resolve.
 */
namespace Radzen.Server
{
    public class ResolveRequest
    {
        public CompletionItem Item { get; set; }
    }
}
