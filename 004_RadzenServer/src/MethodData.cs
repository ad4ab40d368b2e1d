/*
 * Carries a method's name, file name, return type and access as nullable strings.
 */
namespace Radzen.Server;

public class MethodData
{
    public string? Name { get; set; }
    public string? FileName { get; set; }
    public string? ReturnType { get; set; }
    public string? Access { get; set; }
}
