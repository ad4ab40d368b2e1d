using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Readers;
using Microsoft.OpenApi.Readers.Exceptions;
using Radzen.Design;
using Schema = Microsoft.OpenApi.Models.OpenApiSchema;

namespace Radzen.Server;

/// <summary>
/// Reads an OpenAPI 3 or Swagger 2 document, JSON or YAML, into the OpenApiService model with C#
/// type names.
/// </summary>
public static class OpenApiParser
{
    public static OpenApiService InferOpenApi(string name, string specificationUrl, string data)
    {
        // Swagger 2 documents without a host take theirs from the base URL.
        Uri.TryCreate(specificationUrl, UriKind.Absolute, out var baseUrl);

        Microsoft.OpenApi.Models.OpenApiDocument document;
        IEnumerable<string> errors;

        try
        {
            document = new OpenApiStringReader(new OpenApiReaderSettings { BaseUrl = baseUrl }).Read(data ?? "", out var diagnostic);
            errors = diagnostic.Errors.Select(e => e.ToString()).ToList();
        }
        catch (OpenApiUnsupportedSpecVersionException ex)
        {
            // A document of no known version, such as "{}", throws instead of reporting.
            document = null;
            errors = new[] { ex.Message };
        }

        if (errors.Any())
        {
            return new OpenApiService { Name = name, SchemaUrl = specificationUrl, Errors = errors };
        }

        return new OpenApiService
        {
            Name = name,
            SchemaUrl = specificationUrl,
            // A relative server URL such as "/api" is resolved against the document's own URL.
            Servers = document.Servers.Select(s => new OpenApiServer { Url = baseUrl != null && Uri.TryCreate(baseUrl, s.Url, out var url) ? url.ToString() : s.Url }).ToList(),
            Schemas = (document.Components?.Schemas ?? new Dictionary<string, Schema>()).ToDictionary(s => s.Key, s => new OpenApiSchema
            {
                Properties = s.Value.Properties.Select(p => new OpenApiSchemaProperty { Name = p.Key, ClrName = p.Key.PascalCase(), Type = ClrType(p.Value) }).ToList()
            }),
            Paths = document.Paths.ToDictionary(p => p.Key, p => new OpenApiPath
            {
                Operations = p.Value.Operations.Select(o => new OpenApiOperation
                {
                    Type = o.Key.GetDisplayName(),
                    OperationId = o.Value.OperationId,
                    // Parameters of the path item apply to each operation that does not redeclare them.
                    Parameters = o.Value.Parameters.Concat(p.Value.Parameters.Where(pp => !o.Value.Parameters.Any(op => op.Name == pp.Name && op.In == pp.In))).Select(parameter => new OpenApiOperationParameter
                    {
                        Name = parameter.Name,
                        ClrName = Template.ToCandidateIdentifier(parameter.Name).CamelCase(),
                        Type = ClrType(parameter.Schema),
                        In = parameter.In?.GetDisplayName(),
                        Style = parameter.Style?.GetDisplayName(),
                        Required = parameter.Required,
                        Default = parameter.Schema?.Default is IOpenApiPrimitive value ? ((dynamic)value).Value?.ToString() : null
                    }).ToList(),
                    Body = o.Value.RequestBody?.Content.ToDictionary(c => c.Key, c => ClrType(c.Value.Schema)),
                    Responses = o.Value.Responses.ToDictionary(r => r.Key, r => new OpenApiOperationResponse
                    {
                        Description = r.Value.Description,
                        Types = r.Value.Content.ToDictionary(c => c.Key, c => ClrType(c.Value.Schema))
                    })
                }).ToList()
            })
        };
    }

    /// <summary>
    /// A component schema gives its name, an array IEnumerable of its items, a map IDictionary of
    /// its values; anything without a known type is object.
    /// </summary>
    private static string ClrType(Schema schema) => schema switch
    {
        null => "object",
        { Reference.Id: not null } => schema.Reference.Id,
        { Type: "array" } => $"IEnumerable<{ClrType(schema.Items)}>",
        { Type: "integer" } => schema.Format == "int64" ? "long" : "int",
        { Type: "number" } => schema.Format == "float" ? "float" : schema.Format == "decimal" ? "decimal" : "double",
        { Type: "boolean" } => "bool",
        { Type: "string" } => schema.Format switch { "date" or "date-time" => "DateTime", "uuid" => "Guid", "byte" or "binary" => "byte[]", _ => "string" },
        { AdditionalProperties: not null } => $"IDictionary<string, {ClrType(schema.AdditionalProperties)}>",
        _ => "object"
    };
}
