using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the design canvas issue (4).
    public Task<CircuitHost> Connect(string fileName, CircuitClientProxy proxy) => throw new NotImplementedException();
    public void Collect() => throw new NotImplementedException();
    public Task Render(string fileName, string source, bool layout) => throw new NotImplementedException();
    public Task<IEnumerable<string>> Layouts(string fileName) => throw new NotImplementedException();
}
