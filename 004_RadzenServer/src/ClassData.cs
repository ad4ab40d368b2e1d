/*
 * Carries a name and a file name as settable, nullable strings.
 */
namespace Radzen.Server;

public class ClassData
{
    public string? Name { get; set; }
    public string? FileName { get; set; }
}
