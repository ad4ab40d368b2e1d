using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    /// <summary>
    /// The model of the empty page template.
    /// </summary>
    public class EmptyPageModel : CodeGenerationModel
    {
        public override ModelType Type => ModelType.EmptyPage;

        public IEnumerable<string> Vendors { get; set; }
    }

    /// <summary>
    /// Marks a component property whose content holds other components.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class ContainerAttribute : Attribute
    {
    }

    /// <summary>
    /// A REST service of the app: its client class, URL, authorization and methods.
    /// </summary>
    public class RestService
    {
        public string Name { get; set; }

        public string Url { get; set; }

        public bool Proxy { get; set; }

        [JsonConverter(typeof(RestAuthorizationConverter))]
        public RestAuthorization Authorization { get; set; }

        public IEnumerable<RestMethod> Methods { get; set; }

        public IDictionary<string, RestSchema> Schemas { get; set; }
    }

    public class DataGridRenderer : BoundListRenderer
    {
    }

    public class DataListRenderer : BoundListRenderer
    {
    }
}
