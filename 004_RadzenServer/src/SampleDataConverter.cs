/*
 * Turns a JSON value into plain .NET objects by branching on the token under the reader. Each
 * object and array reads its members by calling Read again, so nested values come back in the same
 * forms. Writing goes back through JsonSerializer by the value's runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Server;

/// <summary>
/// Reads a sample JSON response as RestSchemaInferrer takes it: objects as dictionaries, arrays as
/// object arrays, numbers as int or double, and strings, booleans and null as they are.
/// </summary>
public class SampleDataConverter : JsonConverter<object>
{
    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                var dictionary = new Dictionary<string, object>();

                // A duplicate key keeps its last value; the loop stops on EndObject, where a
                // converter must leave the reader.
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    var name = reader.GetString();

                    // Moves onto the value's first token; the recursive call ends on its last
                    // token.
                    reader.Read();
                    dictionary[name] = Read(ref reader, typeToConvert, options);
                }

                return dictionary;
            case JsonTokenType.StartArray:
                var items = new List<object>();

                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    items.Add(Read(ref reader, typeToConvert, options));
                }

                return items.ToArray();
            case JsonTokenType.Number:
                // 3 gives int 3, while 3.5 or 3000000000, which TryGetInt32 rejects, give a
                // double.
                return reader.TryGetInt32(out var i) ? (object)i : reader.GetDouble();
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.True:
            case JsonTokenType.False:
                return reader.GetBoolean();
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
