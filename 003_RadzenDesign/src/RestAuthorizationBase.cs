/*
 * Lets a REST service's authorization round-trip through System.Text.Json although the property is
 * typed as the abstract base. Write serializes the value as its runtime subclass, and the public
 * Type property goes out with it. Read looks for that "type" property and rebuilds the matching
 * subclass.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    /// <summary>
    /// The authorization of a REST, OData or OpenAPI service; Type tells which subclass holds it.
    /// </summary>
    public abstract class RestAuthorization
    {
        /// <summary>
        /// Any other subclass maps to None, which Read turns back into null.
        /// </summary>
        public RestAuthorizationType Type => this switch
        {
            RestBasicAuthorization => RestAuthorizationType.Basic,
            RestApiKeyAuthorization => RestAuthorizationType.ApiKey,
            RestOAuth2Authorization => RestAuthorizationType.OAuth2,
            _ => RestAuthorizationType.None
        };
    }

    /// <summary>
    /// Writes an authorization by its runtime type and reads it back by its "type" property.
    /// </summary>
    public class RestAuthorizationConverter : JsonConverter<RestAuthorization>
    {
        public override RestAuthorization Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The object is buffered whole because "type" may come after the properties it decides
            // how to read.
            using var document = JsonDocument.ParseValue(ref reader);

            var type = RestAuthorizationType.None;

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The name is matched ignoring case, so both "Type" and "type" are found; if
                // several match, the last one wins.
                if (string.Equals(property.Name, "type", StringComparison.OrdinalIgnoreCase))
                {
                    // Either the enum's number or its name is accepted, and the name ignores case,
                    // so "apikey" gives ApiKey.
                    type = property.Value.ValueKind == JsonValueKind.Number ? (RestAuthorizationType)property.Value.GetInt32() : Enum.Parse<RestAuthorizationType>(property.Value.GetString(), true);
                }
            }

            var concrete = type switch
            {
                RestAuthorizationType.Basic => typeof(RestBasicAuthorization),
                RestAuthorizationType.ApiKey => typeof(RestApiKeyAuthorization),
                RestAuthorizationType.OAuth2 => typeof(RestOAuth2Authorization),
                _ => null
            };

            // None, a missing "type" or an unknown name yields null rather than an exception.
            return concrete == null ? null : (RestAuthorization)document.RootElement.Deserialize(concrete, options);
        }

        public override void Write(Utf8JsonWriter writer, RestAuthorization value, JsonSerializerOptions options)
        {
            // Passing the runtime type writes the subclass's own properties as well; serializing
            // as RestAuthorization would emit only Type.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
