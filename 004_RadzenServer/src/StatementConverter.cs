/*
 * Reads and writes Statement values as JSON, choosing the concrete subclass from the object's Kind
 * property. Read buffers the whole object in a JsonDocument so that Kind can be found wherever it
 * appears. It then maps Kind to a type and deserializes the raw text as that type with the same
 * options. Write serializes by runtime type. A JsonConverter<Statement> applies only to the
 * declared type Statement, so passing a concrete type back to JsonSerializer does not re-enter
 * this converter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Server
{
    public class StatementConverter : JsonConverter<Statement>
    {
        public override Statement Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A non-object token such as an array or a string is rejected.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            // The Kind name match is exact, so a payload written with a camelCase policy as kind
            // fails here. GetRawText copies the text before disposal returns the document's
            // buffers.
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                // Extract the Kind property from the JSON
                if (!document.RootElement.TryGetProperty("Kind", out JsonElement kindElement))
                {
                    throw new JsonException();
                }

                // Kind must be a JSON string, because a number makes GetString throw. Enum.Parse
                // is case-sensitive and throws ArgumentException, not JsonException, for unknown
                // names.
                var statementKind = Enum.Parse<StatementKind>(kindElement.GetString());

                // Determine the actual type of the Statement based on the kind
                Type statementType = null;

                // Each kind maps to the class whose Kind getter returns it; a kind missing from
                // this switch leaves statementType null and reading fails.
                switch (statementKind)
                {
                    case StatementKind.If:
                        statementType = typeof(If);
                        break;
                    case StatementKind.Invoke:
                        statementType = typeof(Invoke);
                        break;
                    case StatementKind.Assignment:
                        statementType = typeof(Assignment);
                        break;
                    case StatementKind.Execute:
                        statementType = typeof(Execute);
                        break;
                    case StatementKind.OpenDialog:
                        statementType = typeof(OpenDialog);
                        break;
                    case StatementKind.Notify:
                        statementType = typeof(Notify);
                        break;
                    case StatementKind.TryCatch:
                        statementType = typeof(TryCatch);
                        break;
                    case StatementKind.Switch:
                        statementType = typeof(Switch);
                        break;
                    case StatementKind.For:
                        statementType = typeof(For);
                        break;
                    case StatementKind.ForEach:
                        statementType = typeof(ForEach);
                        break;
                    case StatementKind.While:
                        statementType = typeof(While);
                        break;
                    case StatementKind.Do:
                        statementType = typeof(Do);
                        break;
                    case StatementKind.Using:
                        statementType = typeof(Using);
                        break;
                    case StatementKind.Navigate:
                        statementType = typeof(Navigate);
                        break;
                    case StatementKind.ContextMenu:
                        statementType = typeof(ContextMenu);
                        break;
                    case StatementKind.Tooltip:
                        statementType = typeof(Tooltip);
                        break;
                    case StatementKind.CloseDialog:
                        statementType = typeof(CloseDialog);
                        break;
                    case StatementKind.NavigateBack:
                        statementType = typeof(NavigateBack);
                        break;                        
                }

                if (statementType == null)
                {
                    throw new JsonException();
                }

                // Deserialize to the determined type
                return (Statement)JsonSerializer.Deserialize(document.RootElement.GetRawText(), statementType, options);
            }
        }

        /// <summary>
        /// Casting to object makes the serializer use the runtime type, so subclass properties and,
        /// by default, the read-only Kind are written; Kind has no setter, so reading skips it.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Statement value, JsonSerializerOptions options)
        {
            // Serialize the object to JSON
            JsonSerializer.Serialize(writer, (object)value, options);
        }
    }
}
