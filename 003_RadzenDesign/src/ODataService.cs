using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Radzen.Design
{
    /// <summary>
    /// Describes an OData service; the Selected lists name which entities, singletons, functions
    /// and actions to generate code for.
    /// </summary>
    public class ODataService
    {
        public string Name { get; set; }
        
        public bool Proxy { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// A custom converter is needed because RestAuthorization is serialized as one of its
        /// concrete subtypes.
        /// </summary>
        [JsonConverter(typeof(RestAuthorizationConverter))]
        public RestAuthorization Authorization { get; set; }

        public IEnumerable<string> SelectedEntities { get; set; }
        public IEnumerable<string> SelectedSingletons { get; set; }
        public IEnumerable<string> SelectedFunctions { get; set; }
        public IEnumerable<string> SelectedActions { get; set; }

        /// <summary>
        /// Gets or sets the entities.
        /// </summary>
        /// <value>The entities.</value>
        public IEnumerable<ODataEntity> Entities { get; set; }

        /// <summary>
        /// Gets or sets the enums.
        /// </summary>
        /// <value>The enums.</value>
        public IEnumerable<ODataEnum> Enums { get; set; }

        /// <summary>
        /// Gets or sets the actions.
        /// </summary>
        /// <value>The actions.</value>
        public IEnumerable<ODataAction> Actions { get; set; }

        /// <summary>
        /// Gets or sets the functions.
        /// </summary>
        /// <value>The functions.</value>
        public IEnumerable<ODataFunction> Functions { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public IEnumerable<ODataSingleton> Singletons { get; set; }
    }

    public class ODataEntity
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the name of the entity set.
        /// </summary>
        /// <value>The name of the entity set.</value>
        public string EntitySetName { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public IReadOnlyList<ODataProperty> Properties { get; set; }


        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }


        /// <summary>
        /// Gets or sets the actions.
        /// </summary>
        /// <value>The actions.</value>
        public IEnumerable<ODataAction> Actions { get; set; }


        /// <summary>
        /// Gets or sets the functions.
        /// </summary>
        /// <value>The functions.</value>
        public IEnumerable<ODataFunction> Functions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ODataEntity" /> is abstract.
        /// </summary>
        /// <value><c>true</c> if abstract; otherwise, <c>false</c>.</value>
        public bool Abstract { get; set; }


        /// <summary>
        /// Gets or sets the type of the base.
        /// </summary>
        /// <value>The type of the base.</value>
        public string BaseType { get; set; }

        /// <summary>
        /// Gets or sets the relations.
        /// </summary>
        /// <value>The relations.</value>
        public IEnumerable<Relation> Relations { get; set; }

        public string ClrName { get; set; }
    }

    public class ODataAction : IODataMethod
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public IEnumerable<ODataParameter> Parameters { get; set; }
    }
    
    /// <summary>
    /// A singleton reuses the entity shape and adds navigation bindings.
    /// </summary>
    public class ODataSingleton : ODataEntity
    {
        public IEnumerable<ODataSingletonBinding> Bindings { get; set; }
    }

    public class ODataSingletonBinding
    {
        public string Path { get; set; }

        public string Type { get; set; }
    }

    public class ODataFunction : IODataMethod
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        public IEnumerable<ODataParameter> Parameters { get; set; }

        public string ReturnType { get; set; }
    }

    public class ODataParameter
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the name of the CLR.
        /// </summary>
        /// <value>The name of the CLR.</value>
        public string ClrName { get; set; }
    }

    public class ODataEnum
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the members.
        /// </summary>
        /// <value>The members.</value>
        public IEnumerable<ODataEnumMember> Members { get; set; }

        public string ClrName { get; set; }
    }

    public class ODataEnumMember
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public long Value { get; set; }
    }

    public static class ODataEntityExtensions
    {
        /// <summary>
        /// Joins the PascalCased key names with "And", so keys OrderId and LineNo give
        /// "OrderIdAndLineNo"; no keys give an empty string.
        /// </summary>
        public static string Suffix(this ODataEntity entity)
        {
            return string.Join("And", Keys(entity).Select(p => Template.PascalCase(p.Name, true, false)));
        }

        /// <summary>
        /// Builds a C# parameter list from the keys, such as "int orderId, string lineNo"; the
        /// property Type is used as it stands and the namespace argument is not used.
        /// </summary>
        public static string KeyParameters(this ODataEntity entity, string @namespace)
        {
            return string.Join(", ", Keys(entity).Select(p => $"{p.Type} {Template.Variable(Template.CamelCase(Template.ToCandidateIdentifier(p.Name)))}"));
        }

        /// <summary>
        /// One key yields just its encoded value, as in (5); several keys yield name=value pairs
        /// joined by commas, as in (OrderId=5,LineNo=2), which is the OData composite key form.
        /// </summary>
        public static string RouteKeyParameters(this ODataEntity entity)
        {
            var keys = Keys(entity);
            var isComplex = keys.Count > 1;

            return string.Join(",", keys.Select(p => isComplex ? $"{p.Name}={p.QuoteName()}" : $"{p.QuoteName()}"));
        }

        /// <summary>
        /// Throws when Properties is null; keeps the declared property order, which fixes the order
        /// of the key segments.
        /// </summary>
        public static IReadOnlyList<ODataProperty> Keys(this ODataEntity entity) => entity.Properties.Where(p => p.Key).ToList();
    }

    public static class ODataMethodExtensions
    {
        /// <summary>
        /// Produces an interpolation template such as "Fn(a={a},b='...')" for calling an OData
        /// function or action; with no parameters it gives "Fn()".
        /// </summary>
        public static string PathWithParameters(this IODataMethod method)
        {
            var parameters = method.Parameters.Select(p => $"{p.Name}={p.QuoteName()}").ToList();

            return $"{method.Name}({string.Join(",", parameters)})";
        }
    }

    public static class ODataParameterExtensions
    {
        public static string QuoteName(this ODataParameter parameter) => ODataPropertyExtensions.EncodeValue(parameter.Type, parameter.Name);
    }

    public static class ODataPropertyExtensions
    {
        public static string ClrType(this ODataProperty property, string @namespace)
        {
            var type = ClrType(property.Type, @namespace);

            // Only Edm value types get "?"; reference-like results and types outside Edm, such as
            // enums or complex types, are left as they are.
            return property.Nullable && type != "dynamic" && type != "object" && type != "string" && type != "byte[]" && property.Type.StartsWith("Edm.", StringComparison.InvariantCulture) ? type + "?" : type;
        }

        public static string QuoteName(this ODataProperty property) => EncodeValue(property.Type, property.Name);

        /// <summary>
        /// Returns C# interpolation text rather than a value: strings are trimmed, have single
        /// quotes doubled and are URI-escaped inside quotes, and dates are written in UTC ISO form
        /// with milliseconds.
        /// </summary>
        public static string EncodeValue(string type, string name)
        {
            var variable = Template.Variable(Template.CamelCase(Template.ToCandidateIdentifier(name)));
            
            // The check is on the C# type name "string", not on "Edm.String", so the caller must
            // pass an already converted type.
            if (type == "string") return $"'{{Uri.EscapeDataString({variable}.Trim().Replace(\"'\", \"''\"))}}'";
            if (type == "DateTime" || type == "DateTimeOffset") return $"{{{variable}:yyyy-MM-ddTHH:mm:ss.fffZ}}";

            return $"{{{variable}}}";
        }

        public static string MakeClrType(this string type, string @namespace)
        {
            var result = ClrType(type, @namespace);

            // Types outside Edm are qualified with the given namespace, so "Ns.Customer" with
            // namespace "App" gives "App.Customer"; a collection qualifies its item type.
            if (type.StartsWith("Collection(", StringComparison.InvariantCulture)) return $"IEnumerable<{MakeClrType(type[11..^1], @namespace)}>";

            return type.StartsWith("Edm.", StringComparison.InvariantCulture) ? result : $"{@namespace}.{result}";
        }

        private static string ClrType(string type, string @namespace)
        {
            // Any Edm type that is not listed falls back to "object".
            if (type.StartsWith("Edm.", StringComparison.InvariantCulture))
            {
                return type switch
                {
                    "Edm.String" => "string",
                    "Edm.Boolean" => "bool",
                    "Edm.Byte" => "byte",
                    "Edm.SByte" => "sbyte",
                    "Edm.Int16" => "short",
                    "Edm.Int32" => "int",
                    "Edm.Int64" => "long",
                    "Edm.Decimal" => "decimal",
                    "Edm.Double" => "double",
                    "Edm.Single" => "float",
                    "Edm.Guid" => "Guid",
                    "Edm.DateTimeOffset" => "DateTimeOffset",
                    "Edm.TimeOfDay" => "TimeSpan",
                    "Edm.Date" => "DateTime",
                    "Edm.Binary" => "byte[]",
                    "Edm.Duration" => "TimeSpan",
                    _ => "object",
                };
            }

            if (type.StartsWith("Collection(", StringComparison.InvariantCulture))
            {
                // Removes the "Collection(" prefix (11 characters) and the closing ")", so
                // "Collection(Edm.Int32)" yields "Edm.Int32", which is then mapped recursively to
                // IEnumerable<int>.
                var itemType = type[11..^1];

                return $"IEnumerable<{ClrType(itemType, @namespace)}>";
            }

            // A non-empty namespace routes the name through Template.Class before PascalCasing.
            return !string.IsNullOrEmpty(@namespace) ? Template.PascalCase(Template.Class(type), true, false) : Template.PascalCase(type, true, false);
        }
    }

    public class ODataProperty
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the CLR.
        /// </summary>
        /// <value>The name of the CLR.</value>
        public string ClrName { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ODataProperty" /> is key.
        /// </summary>
        /// <value><c>true</c> if key; otherwise, <c>false</c>.</value>
        public bool Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ODataProperty" /> is nullable.
        /// </summary>
        /// <value><c>true</c> if nullable; otherwise, <c>false</c>.</value>
        public bool Nullable { get; set; }
    }
}
