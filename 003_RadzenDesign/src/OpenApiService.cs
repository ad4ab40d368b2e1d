/*
 * Data classes hold one OpenAPI service description: where its schema lives, how to authorize, its
 * servers, its named schemas and paths, and the paths chosen from them. Schemas and Paths are
 * dictionaries keyed by string. Each OpenApiPath holds its operations, and each operation holds
 * parameters, a string-to-string body map and responses keyed by string. A response in turn maps
 * strings to type names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    public class OpenApiService
    {
        public string Name { get; set; }

        public string SchemaUrl { get; set; }

        /// <summary>
        /// System.Text.Json reads and writes Authorization through RestAuthorizationConverter
        /// instead of the default handling for this property.
        /// </summary>
        [JsonConverter(typeof(RestAuthorizationConverter))]
        public RestAuthorization Authorization { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public IEnumerable<OpenApiServer> Servers { get; set; }

        public IDictionary<string, OpenApiSchema> Schemas { get; set; }

        public IDictionary<string, OpenApiPath> Paths { get; set; }

        /// <summary>
        /// SelectedPaths is a separate string list, and nothing here checks it against the keys of
        /// Paths.
        /// </summary>
        public IEnumerable<string> SelectedPaths { get; set; }

        public string Type { get; set; }

        public bool Proxy { get; set; }

        public string Url { get; set; }
    }

    public class OpenApiPath
    {
        public IEnumerable<OpenApiOperation> Operations { get; set; }
    }

    public class OpenApiOperation
    {
        public string Type { get; set; }

        public string OperationId { get; set; }

        public IReadOnlyList<OpenApiOperationParameter> Parameters { get; set; }

        /// <summary>
        /// Body maps string to string, in the same shape as a response's Types map.
        /// </summary>
        public IDictionary<string, string> Body { get; set; }

        public IDictionary<string, OpenApiOperationResponse> Responses { get; set; }
    }

    public class OpenApiOperationResponse
    {
        public string Description { get; set; }

        public IDictionary<string, string> Types { get; set; }
    }

    public class OpenApiOperationParameter
    {
        public string Name { get; set; }

        public string ClrName { get; set; }

        public string Type { get; set; }

        public string In { get; set; }

        public string Style { get; set; }

        public bool Required { get; set; }

        /// <summary>
        /// Default is kept as a string whatever the parameter's Type is.
        /// </summary>
        public string Default { get; set; }
    }

    public class OpenApiSchema
    {
        public IReadOnlyList<OpenApiSchemaProperty> Properties { get; set; }
    }

    public class OpenApiSchemaProperty
    {
        public string Name { get; set; }

        public string ClrName { get; set; }

        public string Type { get; set; }
    }

    public class OpenApiServer
    {
        public string Url { get; set; }
    }
}
