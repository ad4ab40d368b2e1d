/*
 * Enumerates the four standard OAuth2 grant flows by name.
 */
namespace Radzen.Design;

public enum RestOAuth2AuthorizationType
{
    AuthorizationCode,
    Implicit,
    ResourceOwnerPasswordCredentials,
    ClientCredentials
}
