/*
 * Enumerates four interactivity modes, with None first and so the default.
 */
namespace Radzen.Design;

public enum InteractivityType
{
    None,
    Server,
    WebAssembly,
    Auto
}
