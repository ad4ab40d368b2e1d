/*
 * Infers named REST schemas from sample data, such as parsed JSON, in which objects are
 * string-keyed dictionaries and arrays are CLR arrays. InferSchemas creates a fresh inferrer and
 * calls Infer. Infer looks at the top-level value and returns a scalar reference, a collection
 * reference or a reference to a named object schema. A local recursive function walks each
 * dictionary and registers nested object schemas in the shared schemas dictionary before the
 * parent property that points to them. It reuses any registered schema whose property names match
 * in order, and otherwise derives a name from the namespace and the singularized key.
 */
namespace Radzen.Server;

using System.Text.Json.Serialization;

using Microsoft.EntityFrameworkCore.Design;
using Microsoft.OData.Edm;
using Microsoft.AspNetCore.Components;

using Radzen.Design;

public class RestSchemaInferResult
{
    public IDictionary<string, RestSchema> Schemas { get; set; }

    /// <summary>
    /// The converter serializes the interface-typed reference, which Infer sets to either a
    /// RestSchemaReference or a RestSchemaCollectionReference.
    /// </summary>
    [JsonConverter(typeof(RestSchemaConverter))]
    public ISchemaReference Schema { get; set; }
}

public class RestSchemaInferrer
{
    /// <summary>
    /// The constructor is private, so instances come only from InferSchemas, and each one gets its
    /// own pluralizer for GetSchemaName.
    /// </summary>
    private RestSchemaInferrer()
    {
        pluralizer = new Microsoft.EntityFrameworkCore.Design.Internal.HumanizerPluralizer();
    }

    /// <summary>
    /// Maps one sample value to a scalar type name. Types with no case of their own, such as long,
    /// float or dictionaries, and also null, fall through to object.
    /// </summary>
    public static string InferType(object value)
    {
        switch (value)
        {
            case int:
                return "int";
            case double:
                return "double";
            case string @string:
                // The pattern is not anchored, so any string that contains a timestamp such as
                // 2020-01-31T10:00:00Z or 2020-01-31T10:00:00.5+02:00 anywhere counts as DateTime.
                var regex = new System.Text.RegularExpressions.Regex(@"\d{4}-[01]\d-[0-3]\dT[0-2]\d:[0-5]\d:[0-5]\d(\.\d+)?([+-][0-2]\d:[0-5]\d|Z)");

                if (regex.IsMatch(@string))
                {
                    return "DateTime";
                }

                return "string";
            case System.Array array:
                if (array.Length == 0)
                {
                    return "object";
                }

                // An array takes the type of its first element only, so [1, "a"] gives int and
                // [[true]] gives bool through recursion.
                return InferType(array.GetValue(0));
            case bool:
                return "bool";
            case not null:
                return "object";
            case null:
            default:
                return "object";
        }
    }

    public static RestSchemaInferResult InferSchemas(string @namespace, string name, object data, IDictionary<string, RestSchema> schemas = null)
    {
        var inferrer = new RestSchemaInferrer();

        return inferrer.Infer(@namespace, name, data, schemas);
    }

    public RestSchemaInferResult Infer(string @namespace, string name, object data, IDictionary<string, RestSchema> schemas = null)
    {
        // When the caller passes a registry, every new schema goes into it, so repeated calls can
        // build one shared set of schemas.
        if (schemas == null)
        {
            schemas = new Dictionary<string, RestSchema>();
        }

        ISchemaReference schemaReference = null;

        // Nested objects are registered in schemas before the property that refers to them is
        // added. The cast throws if sample is not a string-keyed dictionary.
        RestSchemaProperty[] InferSchema(object sample)
        {
            var properties = new List<RestSchemaProperty>();

            foreach (var entry in (IDictionary<string, object>)sample)
            {
                ISchemaReference propertySchema;

                switch (entry.Value)
                {
                    case System.Array array:
                        var itemType = "object";

                        if (array.Length > 0)
                        {
                            var value = array.GetValue(0);

                            itemType = InferType(value);

                            // Only a first element that is a dictionary gets a schema. Arrays of
                            // primitives keep their scalar type name; null or an empty array stays "object".
                            if (value is IDictionary<string, object>)
                            {
                                var schema = InferSchema(array.GetValue(0));

                                // Equivalent gives the key of a registered schema with the same
                                // property names in the same order. A new name is derived from the
                                // property key only when none matches.
                                itemType = Equivalent(schema, schemas) ?? GetSchemaName(@namespace, entry.Key);

                                // If a derived name already exists with a different shape, the
                                // existing entry is kept and these properties are dropped, so the
                                // property points to the earlier schema.
                                if (!schemas.ContainsKey(itemType))
                                {
                                    schemas[itemType] = new RestSchema()
                                    {
                                        Properties = schema.ToList()
                                    };
                                }
                            }
                        }

                        propertySchema = new RestSchemaCollectionReference
                        {
                            Items = new RestSchemaReference { Ref = itemType }
                        };

                        break;
                    case IDictionary<string, object> item when item != null:
                        var inferredSchema = InferSchema(entry.Value);

                        var schemaName = Equivalent(inferredSchema, schemas) ?? GetSchemaName(@namespace, entry.Key);

                        if (!schemas.ContainsKey(schemaName))
                        {
                            schemas[schemaName] = new RestSchema()
                            {
                                Properties = inferredSchema.ToList()
                            };
                        }

                        propertySchema = new RestSchemaReference
                        {
                            Ref = schemaName
                        };
                        
                        break;
                    // Scalars and null values become plain references named by InferType.
                    default:
                        propertySchema = new RestSchemaReference
                        {
                            Ref = InferType(entry.Value)
                        };
                        break;
                }

                // Name keeps the raw key for serialization, while ClrName is a PascalCase
                // identifier made from it.
                properties.Add(new RestSchemaProperty()
                {
                    Name = entry.Key,
                    ClrName = GetPropertyName(entry.Key),
                    Schema = propertySchema
                });
            }

            return properties.ToArray();
        }

        // A top-level scalar or null needs no registry entry, only a type reference.
        if (data is string or int or double or bool or null)
        {
            schemaReference = new RestSchemaReference()
            {
                Ref = InferType(data)
            };
        }
        else
        {
            if (data is System.Array array)
            {
                if (array.Length > 0 && array.GetValue(0) is IDictionary<string, object>)
                {
                    var inferredSchema = InferSchema(array.GetValue(0));

                    var schemaName = GetSchemaName(@namespace, name);

                    // Unlike nested schemas, the top-level schema is stored without an equivalence
                    // check and replaces any entry with the same name.
                    schemas[schemaName] = new RestSchema()
                    {
                        Properties = inferredSchema.ToList()
                    };
                    
                    schemaReference = new RestSchemaCollectionReference
                    {
                        Items = new RestSchemaReference { Ref = GetSchemaName(@namespace, name) }
                    };
                }
                else
                {
                    // For arrays of scalars, InferType reads the first element, so an empty array
                    // or an array of nulls gives a collection of object.
                    schemaReference = new RestSchemaCollectionReference
                    {
                        Items = new RestSchemaReference { Ref = InferType(data) }
                    };
                }
            }
            else
            {
                // Any other value goes through the dictionary cast inside InferSchema, so a
                // top-level long, for example, throws InvalidCastException.
                var inferredSchema = InferSchema(data);

                var schemaName = GetSchemaName(@namespace, name);

                schemas[schemaName] = new RestSchema()
                {
                    Properties = inferredSchema.ToList()
                };

                schemaReference = new RestSchemaReference { Ref = schemaName };
            }
        }

        return new RestSchemaInferResult()
        {
            Schemas = schemas,
            Schema = schemaReference
        };
    }

    readonly IPluralizer pluralizer;

    private string GetSchemaName(string @namespace, string value)
    {
        // The key is singularized before Template.Type is applied, so a key such as orders yields
        // a name built from order.
        return @namespace + "." + Radzen.Design.Template.Type(pluralizer.Singularize(value));
    }
    
    private string GetPropertyName(string value)
    {
        var result = Radzen.Design.Template.PascalCase(value, false, false);
        // A name that starts with a digit gets an underscore, so a key whose PascalCase form is
        // 2fa becomes _2fa.
        if (char.IsDigit(result[0]))
        {
            result = "_" + result;
        }

        return result;
    }

    public static string Equivalent(RestSchemaProperty[] properties, IDictionary<string, RestSchema> schemas)
    {
        // If nothing matches, FirstOrDefault returns the default pair, whose Key is null, and that
        // null lets callers fall back with ??. When several schemas match, dictionary enumeration
        // order picks the one returned.
        return schemas.FirstOrDefault(schema => Equal(schema.Value, properties)).Key;
    }

    public static bool Equal(RestSchema schema, RestSchemaProperty[] properties)
    {
        // Only names and their order are compared, not property types, so {id: int, name: string}
        // counts as equal to {id: string, name: int}.
        if (schema.Properties.Count != properties.Length)
        {
            return false;
        }

        for (int i = 0; i < schema.Properties.Count; i++)
        {
            if (schema.Properties[i].Name != properties[i].Name)
            {
                return false;
            }
        }

        return true;
    }
}
