// Stand-in for System.Resources.NetStandard.ResXResourceReader of the package
// ResXResourceReader.NetStandard, which no registry serves here. Written from its caller in
// ProjectContext.EmbeddedResources: it reads the name/value pairs of a .resx document.
using System.Collections;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace System.Resources.NetStandard
{
    /// <summary>
    /// Reads the string entries (data elements without a type or mimetype) of a .resx document in
    /// document order; the resheaders, which name the reader and writer types, are not read.
    /// </summary>
    public class ResXResourceReader : IResourceReader
    {
        readonly OrderedDictionary resources = new OrderedDictionary();

        public ResXResourceReader(System.IO.Stream stream)
        {
            foreach (var data in XDocument.Load(stream).Root.Elements("data"))
            {
                if (data.Attribute("type") == null && data.Attribute("mimetype") == null)
                {
                    resources[(string)data.Attribute("name")] = (string)data.Element("value") ?? "";
                }
            }
        }

        public IDictionaryEnumerator GetEnumerator() => resources.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Close() { }

        public void Dispose() { }
    }
}
