using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // A Radzen theme is named by a RadzenTheme component or, in the outdated form, by the link of
    // its style sheet (material.css or material-base.css).
    static readonly string ThemeNames = string.Join("|", Constants.Themes.OrderByDescending(theme => theme.Length));
    static readonly Regex ThemePattern = new Regex($@"<RadzenTheme\b[^>]*\bTheme=""(?<name>{ThemeNames})""|_content/Radzen\.Blazor/css/(?<name>{ThemeNames})(?:-base)?\.css");

    /// <summary>
    /// The style sheets, scripts and Radzen theme of the page that hosts the app.
    /// </summary>
    public AssetsResult GetAssets(string fileName, string wwwRoot)
    {
        var projectPath = ServerOf(fileName).Context.ProjectPath;
        var host = ProjectServer.Probe(
            Path.Combine(projectPath, "Components", "App.razor"),
            Path.Combine(projectPath, "Pages", "_Host.cshtml"),
            Path.Combine(projectPath, "Pages", "_Layout.cshtml"),
            Path.Combine(wwwRoot ?? Path.Combine(projectPath, "wwwroot"), "index.html"));

        var content = host == null ? "" : File.ReadAllText(host);
        var theme = ThemePattern.Match(content);

        return new AssetsResult
        {
            StyleSheets = Urls(content, "link", "href").Where(link => link.tag.Contains("stylesheet")).Select(link => link.url).ToList(),
            Scripts = Urls(content, "script", "src").Select(script => script.url).ToList(),
            Theme = theme.Success ? new Theme { Name = theme.Groups["name"].Value, Location = host, Outdated = !theme.Value.StartsWith("<RadzenTheme") } : null
        };
    }

    // The url of an attribute, written plainly or as @Assets["url"].
    static IEnumerable<(string tag, string url)> Urls(string content, string tag, string attribute)
    {
        return Regex.Matches(content, $@"<{tag}\b[^>]*?\b{attribute}=""(@Assets\[""(?<url>[^""]*)""\]|(?<url>[^""]*))""[^>]*>", RegexOptions.IgnoreCase)
            .Select(match => (match.Value, match.Groups["url"].Value));
    }

    public IEnumerable<Image> GetImages()
    {
        return Context.GetProjectContexts().SelectMany(context => context.GetImages()).ToList();
    }

    /// <summary>
    /// The cultures of the .resx files of the project, as in Home.de.resx.
    /// </summary>
    public Task<IEnumerable<string>> GetCultures(string fileName)
    {
        var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).Select(culture => culture.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return Task.FromResult<IEnumerable<string>>(Directory.EnumerateFiles(ServerOf(fileName).Context.ProjectPath, "*.resx", SearchOption.AllDirectories)
            .Select(file => Path.GetExtension(Path.GetFileNameWithoutExtension(file)).TrimStart('.'))
            .Where(culture => culture != "" && cultures.Contains(culture))
            .Distinct().Order().ToList());
    }

    /// <summary>
    /// Sets the UI culture in which the design canvas renders, which StringLocalizerFactory
    /// reads. The culture that formats values stays, so generated code does not change.
    /// </summary>
    public Task SetCultureAsync(string fileName, string culture)
    {
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(culture);

        return Task.CompletedTask;
    }

    // The resource file of a culture beside a file, as StringLocalizerFactory names it:
    // Pages/Home.razor and de give Pages/Home.de.resx.
    static string ResourceFile(string fileName, string culture) => Path.ChangeExtension(fileName, null) + "." + culture + ".resx";

    /// <summary>
    /// Culture → key → value of the resources beside the file.
    /// </summary>
    public object GetLocalization(GetLocalizationRequest request)
    {
        return request.Cultures.ToDictionary(culture => culture, culture => new StringLocalizer(ResourceFile(request.FileName, culture)).GetAllStrings(false).ToDictionary(value => value.Name, value => value.Value));
    }

    /// <summary>
    /// Writes the values into the resource files beside the file; keys that are not sent stay.
    /// </summary>
    public Task SaveLocalization(LocalizationRequest request)
    {
        foreach (var (culture, values) in request.Values)
        {
            var file = ResourceFile(request.FileName, culture);
            var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("root"));

            foreach (var (key, value) in values)
            {
                var data = document.Root.Elements("data").FirstOrDefault(data => (string)data.Attribute("name") == key);

                if (data == null)
                {
                    document.Root.Add(data = new XElement("data", new XAttribute("name", key), new XAttribute(XNamespace.Xml + "space", "preserve")));
                }

                data.SetElementValue("value", value);
            }

            document.Save(file);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Names another theme where the host page names the current one.
    /// </summary>
    public Task SetTheme(string fileName, Theme theme, string value)
    {
        var content = File.ReadAllText(theme.Location);

        content = ThemePattern.Replace(content, match => match.Value.Remove(match.Groups["name"].Index - match.Index, match.Groups["name"].Length).Insert(match.Groups["name"].Index - match.Index, value));

        return File.WriteAllTextAsync(theme.Location, content);
    }

    // The theme routes edit the variables of the style sheet the file names.
    static async Task EditStyleSheet(string fileName, Func<string, string> edit)
    {
        await File.WriteAllTextAsync(fileName, edit(await File.ReadAllTextAsync(fileName)));
    }

    public Task ResetTheme(string fileName) => EditStyleSheet(fileName, ThemeWriter.Reset);

    public Task RemoveThemeProperty(string fileName, string name) => EditStyleSheet(fileName, css => ThemeWriter.RemoveVariable(css, name));

    public Task SetThemeProperty(string fileName, IDictionary<string, string> properties)
    {
        return EditStyleSheet(fileName, css => properties.Aggregate(css, (css, property) => ThemeWriter.AddVariable(css, property.Key, property.Value)));
    }

    public async Task<IDictionary<string, string>> GetThemeProperties(string fileName)
    {
        return ThemeWriter.GetProperties(await File.ReadAllTextAsync(fileName));
    }
}
