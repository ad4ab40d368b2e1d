using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    /// <summary>
    /// The connection strings of the project's appsettings.json, overlaid by those of
    /// appsettings.Development.json.
    /// </summary>
    public IDictionary<string, string> GetConnectionStrings(string fileName)
    {
        var directory = ProjectDirectory(fileName);

        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(directory, "appsettings.json"), optional: true)
            .AddJsonFile(Path.Combine(directory, "appsettings.Development.json"), optional: true)
            .Build();

        return configuration.GetSection("ConnectionStrings").GetChildren().ToDictionary(section => section.Key, section => section.Value);
    }

    /// <summary>
    /// The project's publish profiles. A deploy template writes its parameters as properties of the
    /// profile, so the profile's type is that of the template whose WebPublishMethod it sets.
    /// </summary>
    public Task<object> GetDeploymentProfiles(string fileName, IEnumerable<TemplateConfig> templates)
    {
        var folder = Path.Combine(ProjectDirectory(fileName), "Properties", "PublishProfiles");
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pubxml") : Array.Empty<string>();

        return Task.FromResult<object>(files.Select(file =>
        {
            var method = XDocument.Load(file).Descendants().FirstOrDefault(element => element.Name.LocalName == "WebPublishMethod")?.Value;
            var template = templates.FirstOrDefault(t => t.Parameters.TryGetValue("WebPublishMethod", out var parameter) && $"{parameter.Default}" == method);

            return new { Name = Path.GetFileNameWithoutExtension(file), FileName = file, Type = template?.Tags.FirstOrDefault(tag => !tag.Equals("deploy", StringComparison.OrdinalIgnoreCase)) };
        }).ToList());
    }

    /// <summary>
    /// The folder of the project file, or of the runnable project when a solution is given.
    /// </summary>
    private string ProjectDirectory(string fileName) => Path.GetDirectoryName(Path.GetExtension(fileName) == ".csproj" ? fileName : Context.GetRunnableProject().FilePath);
}
