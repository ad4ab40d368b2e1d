/*
 * Names where an API key is sent: the query string or a header.
 */
namespace Radzen.Design;

public enum ApiKeyLocation
{
    Query,
    Header
}
