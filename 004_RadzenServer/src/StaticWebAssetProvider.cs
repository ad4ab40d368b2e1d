/*
 * Maps a physical folder to a virtual URL prefix. When a request path begins with the prefix
 * segments, the prefix is removed and the rest is resolved in the folder; other paths are not
 * found. A prefix of "/" passes paths through unchanged.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Http;

namespace Radzen.Server;

class StaticWebAssetProvider : IFileProvider
{
    private readonly string basePath;
    private readonly IFileProvider provider;

    public StaticWebAssetProvider(string basePath, string path)
    {
        // For example, _content/Lib becomes /_content/Lib, which is the form PathString needs for
        // matching.
        this.basePath = basePath.StartsWith("/") ? basePath : "/" + basePath;
        this.provider = new PhysicalFileProvider(path);
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        if (basePath == "/")
        {
            return provider.GetDirectoryContents(subpath);
        }

        if (!StartsWithBasePath(subpath, out var rest))
        {
            return NotFoundDirectoryContents.Singleton;
        }

        return provider.GetDirectoryContents(rest.Value);
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        if (basePath == "/") 
        {
            return provider.GetFileInfo(subpath);
        }

        if (!StartsWithBasePath(subpath, out var rest))
        {
            return new NotFoundFileInfo(subpath);
        }

        return provider.GetFileInfo(rest.Value);
    }

    public Microsoft.Extensions.Primitives.IChangeToken Watch(string filter)
    {
        return provider.Watch(filter);
    }

    private bool StartsWithBasePath(string subpath, out PathString rest)
    {
        // Matching is by whole segments: /_content/Lib/a.css leaves rest /a.css, but
        // /_content/Library does not match.
        return new PathString(subpath).StartsWithSegments(basePath, out rest);
    }
}
