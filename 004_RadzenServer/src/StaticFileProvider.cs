/*
 * Serves static files for the projects reported by the SolutionFacade. Each ProjectChanged event
 * rebuilds that project's list of providers from three sources: the project's wwwroot folder, one
 * StaticWebAssetProvider per element of the build's StaticWebAssets.xml manifest, and a manifest
 * provider read from a staticwebassets.development.json file under a Debug folder. The lists of
 * every project seen so far are then merged into one CompositeFileProvider, which serves all
 * lookups. Until a project with a wwwroot folder has been reported, lookups return null. Existing
 * files whose path ends in styles.css are served from an in-memory copy in which references to
 * styles-generated.css carry a timestamp query.
 */
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Text;
using Microsoft.Extensions.FileProviders;
using System.Xml.Linq;
using System.Text.Json;
using static Radzen.Server.ManifestStaticWebAssetFileProvider;

namespace Radzen.Server;

class StaticFileProvider : IFileProvider
{
    private IFileProvider compositeProvider;
    /// <summary>
    /// Keyed by project path, so a later event for the same project replaces its list instead of
    /// adding a second one.
    /// </summary>
    private readonly Dictionary<string, List<IFileProvider>> providersMap = new Dictionary<string, List<IFileProvider>>();

    public StaticFileProvider(SolutionFacade compiler) 
    {
        compiler.ProjectChanged += (sender, context) => 
        {
            var wwwrootSubPath = Path.Combine(context.ProjectPath, "wwwroot");

            // A project without wwwroot leaves its earlier entry and the current composite
            // untouched.
            if (!Directory.Exists(wwwrootSubPath))
                return;

            var newProviders = new List<IFileProvider>() 
            { 
                new PhysicalFileProvider(wwwrootSubPath),
            };

            // Only the top level of the output folder is searched, for a file named after the
            // project.
            var staticWebAssetsManifest = Directory.GetFiles(context.OutputPath, $"{context.Project.Name}.StaticWebAssets.xml").FirstOrDefault();

            if (staticWebAssetsManifest != null)
            {
                using var stream = new FileStream(staticWebAssetsManifest, FileMode.Open);
                var document = XDocument.Load(stream);

                foreach (var element in document.Root.Elements())
                {
                    // The content root (typically bin/Debug) is made up of content roots of all projects and packages referenced
                    // Each ContentRoot element has an attribute BasePath and Path that need to be combined to build the full virtual
                    // path. For example: BasePath=_content/ExampleClassLibray, Path=handupsvg.svg
                    // produces /_content/ExampleClassLibrary/handupsvg.svg.
                    // There should be a content root for each project and package referenced that has static web assets.
                    var basePath = ParseRequiredAttribute(element, "BasePath");
                    var path = ParseRequiredAttribute(element, "Path");

                    newProviders.Add(new StaticWebAssetProvider(basePath, path));
                }
            }

            // The JSON file is chosen from the whole project tree by substring match: the path
            // must contain Debug, or Debug joined with the target framework name when one is
            // known.
            string projectAssetSubPath = "Debug";

            var targetFramework = compiler.Context.GetTargetFramework(context);

            if (!string.IsNullOrEmpty(targetFramework))
            {
                projectAssetSubPath = Path.Combine("Debug", targetFramework);
            }

            var staticWebAssetsJson = Directory.EnumerateFiles(context.ProjectPath, "staticwebassets.development.json", SearchOption.AllDirectories)
                .FirstOrDefault(path => path.Contains(projectAssetSubPath));

            if (staticWebAssetsJson != null)
            {
                using var stream = new FileStream(staticWebAssetsJson, FileMode.Open);
                var manifest = StaticWebAssetManifest.Parse(stream);

                newProviders.Add(new ManifestStaticWebAssetFileProvider(manifest, path => new PhysicalFileProvider(path)));
            }

            providersMap[context.ProjectPath] = newProviders;

            // Rebuilt from every project's list. CompositeFileProvider returns the first provider
            // that has the file, so the order of the dictionary's values decides which project
            // wins.
            compositeProvider = new CompositeFileProvider(providersMap.Values.SelectMany(providers => providers).ToArray());
        };
    }

    static string ParseRequiredAttribute(XElement element, string attributeName)
    {
        var attribute = element.Attribute(attributeName);

        if (attribute == null)
        {
            // Thrown inside the ProjectChanged handler, so a malformed manifest stops that
            // project's providers from being registered.
            throw new InvalidOperationException("Invalid manifest format. Missing " + attributeName + " attribute in 'ContentRoot' element.");
        }

        return attribute.Value;
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        return compositeProvider?.GetDirectoryContents(subpath);
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var fileInfo = compositeProvider?.GetFileInfo(subpath);

        // Any existing path ending in styles.css is wrapped, including names such as mystyles.css.
        if (fileInfo != null && fileInfo.Exists && subpath.EndsWith("styles.css"))
        {
            // The wrapper reads and rewrites the whole file when it is constructed, so each
            // matching lookup reads the file again.
            return new VersionedCssFileInfo(fileInfo);
        }

        return fileInfo;
    }

    public IChangeToken Watch(string filter)
    {
        return compositeProvider?.Watch(filter);
    }

    /// <summary>
    /// Presents a rewritten copy of a CSS file while keeping the original's metadata.
    /// </summary>
    class VersionedCssFileInfo : IFileInfo
    {
        private readonly IFileInfo fileInfo;
        private readonly MemoryStream stream;

        public VersionedCssFileInfo(IFileInfo fileInfo)
        {
            this.fileInfo = fileInfo;

            using (var reader = new StreamReader(fileInfo.CreateReadStream()))
            {
                var content = reader.ReadToEnd();

                // For example, styles-generated.css becomes styles-generated.css?v= followed by a
                // 14-digit timestamp taken from the styles.css file's own modification time.
                content = content.Replace("styles-generated.css", $"styles-generated.css?v={LastModified:yyyyMMddHHmmss}");

                stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            }
        }

        public bool Exists => fileInfo.Exists;

        public bool IsDirectory => fileInfo.IsDirectory;

        public DateTimeOffset LastModified => fileInfo.LastModified;

        /// <summary>
        /// Reports the byte length of the rewritten UTF-8 content, not the length of the original
        /// file.
        /// </summary>
        public long Length => stream.Length;

        public string Name => fileInfo.Name;

        /// <summary>
        /// The empty physical path makes callers read through CreateReadStream and receive the
        /// rewritten content.
        /// </summary>
        public string PhysicalPath => string.Empty;

        public Stream CreateReadStream() => stream;
    }
}
