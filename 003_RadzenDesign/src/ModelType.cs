/*
 * Enumerates model kinds; EmptyPage is the only member and the default.
 */
namespace Radzen.Design;

public enum ModelType
{
    EmptyPage
}
