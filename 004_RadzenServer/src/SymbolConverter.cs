using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Server
{
    public class SymbolConverter : JsonConverter<SymbolData>
    {
        /// <summary>
        /// Picks the concrete symbol class from the "Kind" property, then deserializes the whole
        /// object as that class.
        /// </summary>
        public override SymbolData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            // ParseValue consumes the entire object from the reader, so the reader ends past it as
            // the converter contract requires.
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                JsonElement kindElement;
                if (!doc.RootElement.TryGetProperty("Kind", out kindElement))
                {
                    throw new JsonException();
                }

                // Kind must be the enum member name as text; an unknown name or a non-string value
                // throws instead of a JsonException.
                var parsedKind = Enum.Parse<SymbolKind>(kindElement.GetString());

                var type = default(Type);
                switch (parsedKind)
                {
                    case SymbolKind.Field:
                        type = typeof(FieldSymbol);
                        break;
                    case SymbolKind.Method:
                        type = typeof(MethodSymbol);
                        break;
                    case SymbolKind.Property:
                        type = typeof(PropertySymbol);
                        break;
                    case SymbolKind.Unsupported:
                        type = typeof(UnsupportedSymbol);
                        break;
                    case SymbolKind.Parameter:
                        type = typeof(ParameterSymbol);
                        break;
                    case SymbolKind.Variable:
                        type = typeof(VariableSymbol);
                        break;
                }

                // Reached only when Kind parses to a value outside the listed members, such as a
                // numeric string.
                if (type == null)
                {
                    throw new JsonException();
                }

                string rawText = doc.RootElement.GetRawText();
                // Deserializes with default options rather than the caller's, so this converter is
                // not re-entered for the top-level object.
                var result = (SymbolData)JsonSerializer.Deserialize(rawText, type);
                return result;
            }
        }

        public override void Write(Utf8JsonWriter writer, SymbolData value, JsonSerializerOptions options)
        {
            // Serializes by runtime type so subclass properties such as Parameters or Type are
            // written, not just Name.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
