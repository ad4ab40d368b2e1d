/*
 * Enumerates where a REST parameter goes: path, query, body or header.
 */
namespace Radzen.Design;

public enum RestParameterType
{
    Path,
    Query,
    Body,
    Header
}
