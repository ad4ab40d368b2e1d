namespace Radzen.Server;

/// <summary>
/// Serves one project of the opened solution: its files, members and headless rendering.
/// </summary>
public class ProjectServer
{
    public ProjectServer(SolutionContext solution, ProjectContext context)
    {
        Solution = solution;
        Context = context;
    }

    public SolutionContext Solution { get; }

    public ProjectContext Context { get; }

    /// <summary>
    /// The first of the paths that exists, or null.
    /// </summary>
    public static string Probe(params string[] paths) => paths.FirstOrDefault(File.Exists);

    public Task<string> OpenFileAsync(string fileName, bool cache) => Context.OpenFileAsync(fileName, null, cache);

    // Filled by the editor queries issue (5).
    public Task<IEnumerable<Member>> GetMembers(string fileName, string filter = null, MemberKind kind = MemberKind.All) => throw new NotImplementedException();

    // Filled by the design canvas issue (4).
    public Task Crawl(string fileName, string source) => throw new NotImplementedException();
}
