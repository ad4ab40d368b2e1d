namespace Radzen.Server;

/// <summary>
/// Renders .cshtml code-generation templates and edits markup; every edit answers the new text.
/// </summary>
public class TemplateService
{
    // Filled by the templates issue (8).
    public Task<string> RenderTemplateAsync(string file, string text, IDictionary<string, object> parameters) => throw new NotImplementedException();
    public Task<string> RenderPartialAsync(string path, IDictionary<string, object> parameters) => throw new NotImplementedException();
    public string ResolvePath(string source, string template) => throw new NotImplementedException();
    public string AddAuthorize(string source) => throw new NotImplementedException();
    public bool HasAuthorizeAttribute(string source) => throw new NotImplementedException();
    public string AddToNavigation(string filePath, string existingContent, IEnumerable<string> entities) => throw new NotImplementedException();
    public string InsertMarkup(string path, string source, string selector, string content) => throw new NotImplementedException();
    public string AppendMarkup(string path, string source, string selector, string content) => throw new NotImplementedException();
    public string InsertText(string source, string content) => throw new NotImplementedException();
}
