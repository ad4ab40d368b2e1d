namespace Radzen.Server;

/// <summary>
/// Compiles a component's Razor source for the older command endpoint.
/// </summary>
public class Compiler
{
    // Filled by the older command endpoint issue (13).
    public Type Compile(string code) => throw new NotImplementedException();
}
