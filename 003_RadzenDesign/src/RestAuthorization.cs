/*
 * Three subclasses of RestAuthorization hold OAuth2, API key and basic authorization settings as
 * plain strings, plus one enum in each of the first two.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    public class RestOAuth2Authorization : RestAuthorization
    {
        public string AuthorizationEndpoint { get; set; }

        public string TokenEndpoint { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Scope { get; set; }

        public RestOAuth2AuthorizationType AuthorizationType { get; set; }
    }

    public class RestApiKeyAuthorization : RestAuthorization
    {
        public string Key { get; set; }

        /// <summary>
        /// In takes an ApiKeyLocation value that goes with Key and Value.
        /// </summary>
        public ApiKeyLocation In { get; set; }

        public string Value { get; set; }
    }

    public class RestBasicAuthorization : RestAuthorization
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
