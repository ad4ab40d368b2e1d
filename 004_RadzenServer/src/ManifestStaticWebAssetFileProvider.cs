using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace Radzen.Server;

/// <summary>
/// Serves the static web assets of a project and its references as listed in the
/// staticwebassets.development.json manifest of its build.
/// </summary>
public class ManifestStaticWebAssetFileProvider : IFileProvider
{
    // Filled by the design canvas issue (4).
    public ManifestStaticWebAssetFileProvider(StaticWebAssetManifest manifest, Func<string, IFileProvider> fileProviderFactory) => throw new NotImplementedException();

    public IDirectoryContents GetDirectoryContents(string subpath) => throw new NotImplementedException();

    public IFileInfo GetFileInfo(string subpath) => throw new NotImplementedException();

    public IChangeToken Watch(string filter) => throw new NotImplementedException();

    public class StaticWebAssetManifest
    {
        public static StaticWebAssetManifest Parse(Stream manifest) => throw new NotImplementedException();
    }
}
