/*
 * Data classes describe a REST method by name, path and verb, with lists of parameters and
 * responses. Each response pairs a status code with a schema reference.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    public class RestMethod
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Verb { get; set; }

        public IReadOnlyList<RestParameter> Parameters { get; set; }

        public IReadOnlyList<RestResponse> Responses { get; set; }
    }

    public class RestParameter
    {
        public string Name { get; set; }

        public string ClrType { get; set; }

        public RestParameterType Type { get; set; }

        public string ClrName { get; set; }
    }

    public class RestResponse
    {
        public int StatusCode { get; set; }

        /// <summary>
        /// Schema is read through RestSchemaConverter, which builds either a single reference or a
        /// collection reference from the JSON object.
        /// </summary>
        [JsonConverter(typeof(RestSchemaConverter))]
        public ISchemaReference Schema { get; set; }
    }
}
