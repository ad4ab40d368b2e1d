using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the build and deploy issue (9).
    public IDictionary<string, string> GetConnectionStrings(string fileName) => throw new NotImplementedException();
    public Task<object> GetDeploymentProfiles(string fileName, IEnumerable<TemplateConfig> templates) => throw new NotImplementedException();
}
