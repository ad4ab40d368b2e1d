/*
 * JSON schema references are turned into either a single type reference or a collection of one,
 * and can then be mapped to a CLR type name. RestSchemaConverter walks an object property by
 * property. A ref property yields a RestSchemaReference, an items property yields a
 * RestSchemaCollectionReference, and all other properties are skipped. ToClrType then maps a
 * single reference to its Ref string and a collection to IEnumerable of its item's Ref.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    public class RestSchemaConverter : JsonConverter<ISchemaReference>
    {
        public override ISchemaReference Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            ISchemaReference schema = null;

            // Reading goes on until the object's end token. If both ref and items appear, the
            // later one wins, because schema is reassigned.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }
                else if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var name = reader.GetString();

                    if (name == "ref")
                    {
                        // This advances from the property name to its value before the string is
                        // read.
                        reader.Read();
                        schema = new RestSchemaReference { Ref = reader.GetString() };
                    }
                    else if (name == "items")
                    {
                        // Deserialize reads the nested items value as a RestSchemaReference with
                        // the same options, so the loop then continues with the next property.
                        schema = new RestSchemaCollectionReference { Items = JsonSerializer.Deserialize<RestSchemaReference>(ref reader, options) };
                    }
                    else
                    {
                        // Skip passes over the whole value of any other property, nested objects
                        // included, so their inner end tokens cannot stop the loop early.
                        reader.Skip();
                    }
                }
            }

            // With neither a ref nor an items property, this returns null.
            return schema;
        }

        public override void Write(Utf8JsonWriter writer, ISchemaReference value, JsonSerializerOptions options)
        {
            // Serializing with the runtime type writes the subclass's own members, not just those
            // of the interface.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }

    public static class SchemaReferenceExtensions
    {
        public static string ToClrType(this ISchemaReference schema)
        {
            if (schema is RestSchemaReference reference)
            {
                return reference.Ref;
            }
            else if (schema is RestSchemaCollectionReference collection)
            {
                // For example, an Items.Ref of "Order" gives "IEnumerable<Order>".
                return $"IEnumerable<{collection.Items.Ref}>";
            }

            // Any other ISchemaReference implementation, or a null schema, gives null.
            return null;
        }
    }

    public class RestSchemaReference : ISchemaReference
    {
        public string Ref { get; set; }
    }

    public class RestSchemaCollectionReference : ISchemaReference
    {
        public RestSchemaReference Items { get; set; }
    }

    public class RestSchema
    {
        public string ClrName { get; set; }

        public IReadOnlyList<RestSchemaProperty> Properties { get; set; }
    }

    public class RestSchemaProperty
    {
        public string ClrName { get; set; }

        public string Name { get; set; }

        [JsonConverter(typeof(RestSchemaConverter))]
        public ISchemaReference Schema { get; set; }
    }
}
