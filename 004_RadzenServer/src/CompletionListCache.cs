using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;

namespace Radzen.Server
{
    /// <summary>
    /// Keeps the last few completion lists by id, so that a later resolve of one of their items
    /// finds the document and position they were made for.
    /// </summary>
    public class CompletionListCache
    {
        public record Entry(long Version, Document Document, int Position, CompletionList List);

        private const int Size = 3;

        private readonly LinkedList<Entry> entries = new();

        private long version;

        public long UpdateCache(Document document, int position, CompletionList completionList)
        {
            lock (entries)
            {
                var id = ++version;

                entries.AddFirst(new Entry(id, document, position, completionList));

                if (entries.Count > Size)
                {
                    entries.RemoveLast();
                }

                return id;
            }
        }

        public Entry GetCachedCompletionList(long cacheId)
        {
            lock (entries)
            {
                return entries.FirstOrDefault(entry => entry.Version == cacheId);
            }
        }
    }
}
