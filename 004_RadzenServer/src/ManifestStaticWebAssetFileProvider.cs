/*
 * Resolves request paths to files by walking a manifest tree read from JSON, one path segment per
 * level, and passes the remaining path to one physical file provider per content root. A node can
 * answer for itself through its asset, or for a whole subtree through glob patterns, which are
 * tried before the walk goes a level deeper. Directory listings come only from a node's children,
 * and Watch never signals a change.
 */
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Primitives;

namespace Radzen.Server;

/// <summary>
/// Serves the static web assets of a project and its references as listed in the
/// staticwebassets.development.json manifest of its build: a tree of paths whose leaves name a
/// content root and the path below it, and whose patterns map whole folders to a content root.
/// </summary>
public class ManifestStaticWebAssetFileProvider : IFileProvider
{
    private readonly StaticWebAssetManifest manifest;
    private readonly IFileProvider[] providers;

    public ManifestStaticWebAssetFileProvider(StaticWebAssetManifest manifest, Func<string, IFileProvider> fileProviderFactory)
    {
        this.manifest = manifest;
        // providers[i] serves ContentRoots[i]; every ContentRootIndex in the manifest indexes into
        // this array.
        providers = manifest.ContentRoots.Select(fileProviderFactory).ToArray();
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var segments = subpath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var node = manifest.Root;

        // At each depth the patterns are tried on the remaining path first. For
        // _content/Lib/css/site.css, a node reached after _content/Lib with the pattern ** matches
        // css/site.css and looks it up in that pattern's content root. A pattern hit counts only
        // if the file exists; otherwise the walk goes on.
        for (var index = 0; node != null; index++)
        {
            foreach (var pattern in node.Patterns ?? Enumerable.Empty<StaticWebAssetPattern>())
            {
                var rest = string.Join('/', segments.Skip(index));
                var matcher = new Matcher().AddInclude(pattern.Pattern);

                if (matcher.Match(rest).HasMatches && providers[pattern.ContentRootIndex].GetFileInfo(rest) is { Exists: true } file)
                {
                    return file;
                }
            }

            // All segments are consumed, so the node's own asset answers; an empty path resolves
            // to the root's asset.
            if (index == segments.Length)
            {
                return node.Asset != null ? providers[node.Asset.ContentRootIndex].GetFileInfo(node.Asset.SubPath) : new NotFoundFileInfo(subpath);
            }

            // A missing child sets node to null, which ends the loop and falls through to not
            // found.
            node = node.Children != null && node.Children.TryGetValue(segments[index], out var child) ? child : null;
        }

        return new NotFoundFileInfo(subpath);
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        var node = manifest.Root;

        foreach (var segment in subpath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (node?.Children == null || !node.Children.TryGetValue(segment, out node))
            {
                return NotFoundDirectoryContents.Singleton;
            }
        }

        // Only children that carry an asset are listed; subfolders and files reachable only
        // through patterns are not.
        var files = node.Children?.Where(child => child.Value.Asset != null).Select(child => GetFileInfo(subpath.TrimEnd('/') + "/" + child.Key)).ToList() ?? new List<IFileInfo>();

        return new EnumerableDirectoryContents(files);
    }

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;

    private class EnumerableDirectoryContents(IEnumerable<IFileInfo> files) : IDirectoryContents
    {
        public bool Exists => true;

        public IEnumerator<IFileInfo> GetEnumerator() => files.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StaticWebAssetManifest
    {
        public string[] ContentRoots { get; set; } = [];

        public StaticWebAssetNode Root { get; set; }

        /// <summary>
        /// Deserializes with default options, so JSON property names must match these property
        /// names exactly, case included.
        /// </summary>
        public static StaticWebAssetManifest Parse(Stream manifest) => JsonSerializer.Deserialize<StaticWebAssetManifest>(manifest);
    }

    public class StaticWebAssetNode
    {
        public Dictionary<string, StaticWebAssetNode> Children { get; set; }

        public StaticWebAssetMatch Asset { get; set; }

        public StaticWebAssetPattern[] Patterns { get; set; }
    }

    public class StaticWebAssetMatch
    {
        public int ContentRootIndex { get; set; }

        public string SubPath { get; set; }
    }

    public class StaticWebAssetPattern
    {
        public int ContentRootIndex { get; set; }

        public string Pattern { get; set; }
    }
}
