/*
 * A System.Text.Json converter for values declared as object. Reading turns each JSON token into a
 * concrete CLR value rather than a JsonElement, and writing serializes by runtime type.
 */
using System.Text.Json;
using System;
using System.Text.Json.Serialization;

namespace Radzen.Server;

public class ObjectToInferredTypesConverter : JsonConverter<object>
{
    /// <summary>
    /// Numbers try int, then long, then double: 5 gives int, 3000000000 gives long, 1.5 gives
    /// double. Date-formatted strings give DateTime and other strings give string. Arrays and
    /// objects give a cloned JsonElement.
    /// </summary>
    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.Number when reader.TryGetInt32(out int i) => i,
            JsonTokenType.Number when reader.TryGetInt64(out long l) => l,
            JsonTokenType.Number => reader.GetDouble(),
            JsonTokenType.String when reader.TryGetDateTime(out DateTime datetime) => datetime,
            JsonTokenType.String => reader.GetString(),
            _ => JsonDocument.ParseValue(ref reader).RootElement.Clone()
        };

    /// <summary>
    /// The runtime type is used so the serializer picks that type's contract rather than resolving
    /// object back to this converter.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, object objectToWrite, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, objectToWrite, objectToWrite.GetType(), options);
}
