/*
 * Reads polymorphic SymbolData JSON by checking the kind property and deserializing into the
 * matching subclass. Read first requires an object, buffers it into a JsonDocument, parses kind
 * case-insensitively into SymbolKind, maps it to one of six concrete classes, and deserializes the
 * raw text again with the same options. Write serializes the runtime type so subclass members such
 * as Type and Children are written.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Design;

public class SymbolConverter : JsonConverter<SymbolData>
{
    public override SymbolData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any other token, including a JSON null, is rejected with JsonException.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException();
        }

        using JsonDocument document = JsonDocument.ParseValue(ref reader);

        // The property name lookup is case-sensitive, so the JSON must use lowercase kind even
        // though its value is parsed ignoring case.
        if (!document.RootElement.TryGetProperty("kind", out var kindProperty))
        {
            throw new JsonException();
        }

        // E.g. "method" or "Method" both give SymbolKind.Method; an unknown name makes Enum.Parse
        // throw ArgumentException rather than JsonException.
        var kind = Enum.Parse<SymbolKind>(kindProperty.GetString(), true);

        Type subType = null;
        switch (kind)
        {
            case SymbolKind.Field:
                subType = typeof(FieldSymbol);
                break;
            case SymbolKind.Method:
                subType = typeof(MethodSymbol);
                break;
            case SymbolKind.Property:
                subType = typeof(PropertySymbol);
                break;
            case SymbolKind.Unsupported:
                subType = typeof(UnsupportedSymbol);
                break;
            case SymbolKind.Parameter:
                subType = typeof(ParameterSymbol);
                break;
            case SymbolKind.Variable:
                subType = typeof(VariableSymbol);
                break;
        }

        // Guards against enum values the switch does not cover.
        if (subType == null)
        {
            throw new JsonException();
        }

        var json = document.RootElement.GetRawText();
        // The concrete type does not match this converter's SymbolData target, so Read is not
        // re-entered for this object; nested Children collections of SymbolData do come back
        // through it.
        return (SymbolData)JsonSerializer.Deserialize(json, subType, options);
    }

    public override void Write(Utf8JsonWriter writer, SymbolData value, JsonSerializerOptions options)
    {
        // Casting to object makes the serializer use the runtime subclass, so its own properties
        // are written and this converter is not invoked again for the value.
        JsonSerializer.Serialize(writer, (object)value, options);
    }
}
