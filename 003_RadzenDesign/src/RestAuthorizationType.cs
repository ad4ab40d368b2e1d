/*
 * Enumerates four REST authorization choices, with None as the default value.
 */
namespace Radzen.Design;

public enum RestAuthorizationType
{
    None,
    Basic,
    ApiKey,
    OAuth2
}
