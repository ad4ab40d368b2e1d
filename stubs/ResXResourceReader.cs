// Stand-in for System.Resources.NetStandard.ResXResourceReader of the package
// ResXResourceReader.NetStandard, which no registry serves here. Written from its caller in
// ProjectContext.EmbeddedResources: it reads the name/value pairs of a .resx document.
namespace System.Resources.NetStandard
{
    // Filled by the theme, assets and localization issue (12).
    public class ResXResourceReader : IDisposable
    {
        public ResXResourceReader(System.IO.Stream stream) => throw new NotImplementedException();
        public System.Collections.IDictionaryEnumerator GetEnumerator() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
