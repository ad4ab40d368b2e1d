using Radzen.Design;

namespace Radzen.Server
{
    /// <summary>
    /// A request about one file. The older command endpoint sends a command with its arguments in
    /// the same class.
    /// </summary>
    public class Request
    {
        public string FileName { get; set; }

        public string Command { get; set; }

        public IDictionary<string, object> Arguments { get; set; }

        /// <summary>
        /// Parsed with Newtonsoft.Json, so an object or array among Arguments arrives as a JObject
        /// or JArray, and a whole number arrives as long.
        /// </summary>
        public static Request Parse(string body) => Newtonsoft.Json.JsonConvert.DeserializeObject<Request>(body);
    }

    public class ActionRequest
    {
        public string FileName { get; set; }
        public string Source { get; set; }
        public TextRange Range { get; set; }
        public string Action { get; set; }
    }

    public class DeployRequest
    {
        public string FileName { get; set; }
        public string Type { get; set; }
    }

    public class EntityRequest
    {
        public Entity Entity { get; set; }
    }

    public class FindRequest
    {
        public string Value { get; set; }
    }

    public class GenerateRequest
    {
        public string Source { get; set; }
        public string Dest { get; set; }
        public bool Overwrite { get; set; }
        public IDictionary<string, object> Parameters { get; set; }
        public bool SkipBuild { get; set; }
    }

    public class GetCandidatesRequest
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class GetExpressionPropertiesRequest
    {
        public string FileName { get; set; }
        public string Expression { get; set; }
    }

    public class GetPropertiesRequest
    {
        public string FileName { get; set; }
        public string Type { get; set; }
    }

    public class GetTemplatesRequest
    {
        public IEnumerable<string> Tags { get; set; }
    }

    public class GetThemeRequest
    {
        public string FileName { get; set; }
        public string WWWRoot { get; set; }
    }

    public class InferGenericRequest
    {
        public string FileName { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }
    }

    public class InferODataRequest
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }

    public class InferOpenApiRequest
    {
        public string Name { get; set; }
        public string SpecificationUrl { get; set; }
        public string Data { get; set; }
    }

    public class InferRequest
    {
        public string FileName { get; set; }
        public string Value { get; set; }
    }

    public class InferSchemasRequest
    {
        public string Namespace { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Read into dictionaries, arrays and primitives instead of a JsonElement.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(SampleDataConverter))]
        public object Data { get; set; }
    }

    public class MembersRequest
    {
        public string FileName { get; set; }
        public string Filter { get; set; }
    }

    public class MethodsRequest
    {
        public string FileName { get; set; }
    }

    public class MinimizeRequest
    {
        public string FileName { get; set; }
        public string Type { get; set; }
    }

    public class OpenApplicationRequest
    {
        public string FileName { get; set; }
        public bool OverrideLifeCycle { get; set; }
    }

    public class OpenFileRequest
    {
        public string FileName { get; set; }
        public bool Cache { get; set; }
    }

    public class ReadDirectoryRequest
    {
        public string Path { get; set; }
    }

    public class SignatureRequest
    {
        public string FileName { get; set; }
        public string Source { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }

    public class StatementsRequest
    {
        public string FileName { get; set; }
        public string Method { get; set; }
    }

    public class SymbolsRequest
    {
        public string FileName { get; set; }
        public string Token { get; set; }
        public string Filter { get; set; }
        public int Offset { get; set; }
        public string Source { get; set; }
    }

    public class GetDatabasesRequest
    {
        /// <summary>
        /// Any value other than MSSQL, MySQL, Postgre or Oracle is read as SQLite.
        /// </summary>
        public DatabaseType Type { get; set; }
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// A data source to read: its settings, and the stored procedures ("schema.name") whose
    /// parameters and result columns are wanted.
    /// </summary>
    public class InferDatabaseRequest : Database
    {
        /// <summary>
        /// Read only for MSSQL; GetTables ignores it for other types.
        /// </summary>
        public IEnumerable<string> StoredProcedures { get; set; }
    }

    /// <summary>
    /// The localized values of a file to write into the .resx files beside it: culture → key →
    /// value.
    /// </summary>
    public class LocalizationRequest : Request
    {
        public IDictionary<string, IDictionary<string, string>> Values { get; set; }
    }
}
