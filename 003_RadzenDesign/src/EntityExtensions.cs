/*
 * Builds C# source fragments, as strings or HtmlString, that page templates insert for an entity:
 * service calls, Query objects and filters, dialog and route arguments, and field names. Field,
 * ServiceProperty and Keys are the shared building blocks, so every generated statement refers to
 * the same variable, service member and key list. Most generators branch on a webAssembly flag:
 * that form emits named arguments and OData-style filter strings, and the other form emits Query
 * objects with lambda-string filters. The methods keep no state beyond the static
 * SupportedRouteKeysTypes array.
 */
using System.Dynamic;
using System.Text;
using Microsoft.AspNetCore.Html;

namespace Radzen.Design;

public static class EntityExtensions
{
    /// <summary>
    /// Name of the generated service member, taken from the service's type through Template.Class.
    /// </summary>
    public static string ServiceProperty(this Entity entity) => Template.Class(entity.Service.Type);

    /// <summary>
    /// Variable name for the entity instance in generated code, reused by MemberAccess, GetById,
    /// Delete and Update so their statements agree.
    /// </summary>
    public static string Field(this Entity entity) => Template.Variable(Template.CamelCase(entity.Name));

    public static IEnumerable<EntityProperty> NavigationProperties(this Entity entity)
    {
        // A navigation property is any property with a non-empty EntitySetName; GetAll, Export and
        // Filter repeat this test to build Expand lists.
        return entity.Properties.Where(p => !string.IsNullOrEmpty(p.EntitySetName));
    }

    public static string NavigationPropertyType(this Entity entity, EntityProperty property)
    {
        // Keeps every segment of the entity's type except the last and appends the property type's
        // last segment, e.g. entity "App.Models.Order" with property type "Other.Customer" gives
        // "App.Models.Customer".
        var namespaceParts = entity.Type.Split(".").SkipLast(1);

        return string.Join(".", namespaceParts) + "." + property.Type.Split(".").Last();
    }

    public static string MemberAccess(this Entity entity, EntityProperty property) => Field(entity) + "." + property.Name;
    public static string MemberAccess(this Entity entity, string property) => Field(entity) + "." + property;

    public static IEnumerable<EntityProperty> Keys(this Entity entity)
    {
        return entity.Properties.Where(p => p.Key);
    }

    public static string GetById(this Entity entity, bool webAssembly)
    {
        // The null-conditional means a missing Service, like a missing Get operation, falls
        // through to the placeholder comment.
        if (entity.Service?.Get != null)
        {
            // The WebAssembly form emits named arguments as "identifier:KeyName", with the
            // identifier derived from the key name; the server form passes the bare key names.
            var args = Keys(entity).Select(k => webAssembly ? Template.Variable(Template.CamelCase(Template.ToCandidateIdentifier(k.Name))) + ":" + k.Name : k.Name);
            return $"{Field(entity)} = await {ServiceProperty(entity)}.{entity.Service.Get.Name}({string.Join(", ", args)});";
        }

        return $"// TODO: Get {Field(entity)} by id";
    }

    public static IHtmlContent GetAll(this Entity entity, bool search, bool webAssembly)
    {
        if (entity.Service.ServiceType == ServiceType.Database || entity.Service.ServiceType == ServiceType.OData)
        {
            if (!webAssembly && entity.Service.ServiceType == ServiceType.Database)
            {
                var args = new List<string>();

                // Searchable columns are string properties whose store type is not xml.
                var filterProperties = entity.Properties.Where(p => p.Type == "string" && p.StoreType != "xml").Select(p => p.Name);

                if (search && filterProperties.Any())
                {
                    // For Name and City this emits Filter = $@"i => i.Name.Contains(@0) ||
                    // i.City.Contains(@0)", FilterParameters = new object[] { search }; @0 binds
                    // to the first filter parameter, and search there is an identifier in the
                    // generated code, not this bool.
                    args.Add($@"Filter = $@""i => {string.Join(" || ", filterProperties.Select(p => $@"i.{p}.Contains(@0)"))}"", FilterParameters = new object[] {{ search }}");
                }

                var expandable = entity.Properties.Where(p => !string.IsNullOrEmpty(p.EntitySetName)).Select(p => p.Name);

                if (expandable.Any())
                {
                    args.Add($@"Expand = ""{string.Join(",", expandable)}""");
                }

                // With no search terms and no navigation properties, Read is called with no
                // arguments.
                string query = args.Any() ? $@"new Query {{ {string.Join(", ", args)} }}" : "";

                return new HtmlString($@"{entity.Service.Read.Name}({query})");
            }

            // OData services, and Database services under WebAssembly, get named parameters that
            // refer to an args variable in the generated handler.
            var parameters = new List<string>();

            var searchableProperties = entity.Properties.Where(p => p.Type == "string" && p.StoreType != "xml").Select(p => p.Name);

            if (search && searchableProperties.Any())
            {
                // ORs the contains(...) terms over the search text and ANDs the grid's
                // args.Filter, substituting "true" when that filter is empty; quotes are doubled
                // because the output sits inside a verbatim interpolated string.
                parameters.Add($@"filter: $@""({string.Join(" or ", searchableProperties.Select(p => $@"contains({p}," + @"""""{search}"""")"))}) and {{(string.IsNullOrEmpty(args.Filter)? ""true"" : args.Filter)}}""");
            }
            else
            {
                parameters.Add($@"filter: $""{{args.Filter}}""");
            }

            var expandableProperties = entity.Properties.Where(p => !string.IsNullOrEmpty(p.EntitySetName)).Select(p => p.Name);

            if (expandableProperties.Any())
            {
                parameters.Add($@"expand: ""{string.Join(",", expandableProperties)}""");
            }

            parameters.Add($@"orderby: $""{{args.OrderBy}}""");
            parameters.Add($@"top: args.Top");
            parameters.Add($@"skip: args.Skip");
            // A count is requested only when both paging values are present.
            parameters.Add($@"count:args.Top != null && args.Skip != null");

            var parametersString = parameters.Any() ? string.Join(", ", parameters) : "";

            return new HtmlString($@"{entity.Service.Read.Name}({parametersString})");
        }

        // Other service types call Read with one default per declared parameter, e.g. two
        // parameters give Read(default, default).
        var parameterDefaults = string.Join(", ", entity.Service.Read.Parameters.Select(_ => "default"));

        return new HtmlString($@"{entity.Service.Read.Name}({parameterDefaults})");
    }

    public static IHtmlContent Export(this Entity entity, string type, int indent)
    {   
        var expandableProperties = entity.Properties.Where(p => !string.IsNullOrEmpty(p.EntitySetName)).Select(p => p.Name);    
        
        // OData services take the grid's column filter as an OData string; otherwise the grid's
        // Query.Filter is used, or "true" when it is empty. The generated page must have a grid
        // named grid0.
        string where = entity.Service?.ServiceType == ServiceType.OData ? "grid0.ColumnsCollection.ToODataFilterString()" : "(string.IsNullOrEmpty(grid0.Query.Filter)? \"true\" : grid0.Query.Filter)";

        // The Query literal is indented by indent and then left-trimmed so its first line follows
        // the opening parenthesis of the call.
        string queryString = Template.Indent(
$@"new Query
{{
    Filter = $@""{{{where}}}"",
    OrderBy = $""{{grid0.Query.OrderBy}}"",
    Expand = ""{string.Join(",", expandableProperties)}"",
    Select = string.Join("","", grid0.ColumnsCollection.Where(c => c.GetVisible() && !string.IsNullOrEmpty(c.Property)).Select(c => c.Property.Contains(""."") ? c.Property + "" as "" + c.Property.Replace(""."", """") : c.Property))
}}", indent).TrimStart();

        return new HtmlString($@"Export{entity.EntitySetName}To{type}({queryString}, ""{entity.EntitySetName}"")");
    }

    public static IHtmlContent EditDialogArguments(this Entity entity, bool editOnDoubleClick)
    {
        // When editing on double click, values come from args.Data; otherwise from args itself.
        string prefix = editOnDoubleClick ? "args.Data." : "args.";

        // Key Id with double click gives {"Id", args.Data.Id}.
        var keys = Keys(entity).Select(p => $@"{{""{p.Name}"", {prefix}{p.Name}}}");

        return new HtmlString($@"new Dictionary<string, object> {{ {string.Join(", ", keys)} }}");
    }

    public static IHtmlContent AddChildDialogArguments(this Entity entity, Entity masterEntity, EntityProperty property)
    {
        // The relation must match both the navigation name and the master entity's name.
        var relation = entity.Relations.FirstOrDefault(r => r.NavigationClrName == property.Name && r.ClrName == masterEntity.Name);

        var keys = new List<string>();

        if (relation != null)
        {
            // Foreign and principal keys are paired by index, so both lists must be in the same
            // order and have the same length; values come from a data variable in the generated
            // code.
            for (var i = 0; i < relation.ForeignKeys.Count(); i++)
            {
                keys.Add($@"{{""{relation.ForeignKeys.ElementAt(i)}"" , data.{relation.PrincipalKeys.ElementAt(i)}}}");
            }
        }

        // Without a matching relation, an empty dictionary initializer is emitted.
        return new HtmlString($@"new Dictionary<string, object> {{ {(relation != null ? string.Join(", ", keys) : "")} }}");
    }

    public static Entity ChildEntity(this EntityProperty collectionProperty, IEnumerable<Entity> entities)
    {
        // Returns null when no entity's Name equals the element type of the collection.
        return entities.Where(e => e.Name == Template.ExtractClrType(collectionProperty.Type)).FirstOrDefault();
    }

    public static bool IsChildEntity(this Entity entity, IEnumerable<Entity> entities)
    {
        // An entity counts as a child when any entity lists its EntitySetName in Details.
        return entities.Where(e => e.Details?.Contains(entity.EntitySetName) == true).Any();
    }

    public static IEnumerable<EntityProperty> IncludedCollectionProperties(this Entity entity)
    {
        // Only collection properties named in the entity's Details are included; null Details
        // includes none.
        return entity.Properties.Where(p => (p.Type.Contains("IEnumerable") || p.Type.Contains("ICollection")) && (entity.Details?.Contains(p.Name) == true));
    }

    public static bool HasDetails(this Entity entity)
    {
        return IncludedCollectionProperties(entity).Any();
    }

    public static IEnumerable<EntityProperty> ForeignKeys(this Entity entity, IEnumerable<Entity> entities)
    {
        // A relation matches when its navigation name equals the set name, starts with the entity
        // name, or is the set name followed only by digits, e.g. "Orders1" for set "Orders". An
        // exact match also passes the digit test, because the Replace leaves an empty string and
        // All is true for it.
        return entity.Relations.Where(
            r => r.NavigationClrName == entity.EntitySetName ||
            r.NavigationClrName.StartsWith(entity.Name) ||
            r.NavigationClrName.Replace(entity.EntitySetName, "").All(char.IsDigit))
        .SelectMany(
            r => entity.Properties.Where(
                p => r.ForeignKeys.Contains(p.Name)
            )
        );
    }

    /// <summary>
    /// Builds the filter that limits child records to the selected master row; it returns "" when
    /// no relation matches.
    /// </summary>
    public static string Filter(this Entity entity, Entity masterEntity, EntityProperty property, bool webAssembly)
    {
        var args = new List<string>();

        var relation = entity.Relations.FirstOrDefault(r => r.NavigationClrName == property.Name && r.ClrName == masterEntity.Name);

        if (relation != null)
        {
            var filter = new List<string>();

            for (var i = 0; i < relation.ForeignKeys.Count(); i++)
            {
                var prop = masterEntity.Properties.Where(p => p.Name == relation.PrincipalKeys.ElementAt(i)).FirstOrDefault();

                // Key pairs whose principal key is missing on the master entity are skipped.
                if (prop != null)
                {
                    if (webAssembly)
                    {
                        if (prop.Type.ToLower().Contains("string"))
                        {
                            // The WebAssembly form emits OData comparisons, with string keys in
                            // single quotes, e.g. CustomerId eq '{args.Id}'.
                            filter.Add($@"{relation.ForeignKeys.ElementAt(i)} eq '{{args.{relation.PrincipalKeys.ElementAt(i)}}}'");
                        }
                        else
                        {
                            filter.Add($@"{relation.ForeignKeys.ElementAt(i)} eq {{args.{relation.PrincipalKeys.ElementAt(i)}}}");
                        }
                    }
                    else if (prop.Type.ToLower().Contains("guid"))
                    {
                        // Guid keys are wrapped in Guid("...") inside the lambda string; the
                        // quotes are doubled for the verbatim output.
                        filter.Add($@"i.{relation.ForeignKeys.ElementAt(i)} == Guid(""""{{args.{relation.PrincipalKeys.ElementAt(i)}}}"""")");
                    }
                    else if (prop.Type.ToLower().Contains("string"))
                    {
                        filter.Add($@"i.{relation.ForeignKeys.ElementAt(i)} == """"{{args.{relation.PrincipalKeys.ElementAt(i)}}}""""");
                    }
                    else
                    {
                        filter.Add($@"i.{relation.ForeignKeys.ElementAt(i)} == {{args.{relation.PrincipalKeys.ElementAt(i)}}}");
                    }
                }
            }

            if (webAssembly)
            {
                args.Add($@"filter:$""{string.Join(" and ", filter)}""");
            }
            else
            {
                // The server form joins the comparisons with "&& " inside a lambda string.
                args.Add($@"Filter = $@""i => {string.Join("&& ", filter)}""");
            }

            var expandableProperties = entity.Properties.Where(p => !string.IsNullOrEmpty(p.EntitySetName)).Select(p => p.Name);

            if (expandableProperties.Any())
            {
                if (webAssembly)
                {
                    args.Add($@"expand: ""{string.Join(",", expandableProperties)}""");
                }
                else
                {
                    args.Add($@"Expand = ""{string.Join(",", expandableProperties)}""");
                }
            }

            if (webAssembly)
            {
                return args.Any() ? string.Join(", ", args) : "";
            }
            else
            {
                return args.Any() ? $@"new Query {{ {string.Join(", ", args)} }}" : "";
            }
        }

        return "";
    }

    public static IHtmlContent EditRouteArguments(this Entity entity, bool editOnDoubleClick)
    {
        string prefix = editOnDoubleClick ? "args.Data." : "args.";

        // Keys OrderId and LineId with double click give "{args.Data.OrderId}/{args.Data.LineId}".
        return new HtmlString(string.Join("/", Keys(entity).Select(p => "{" + prefix + $@"{p.Name}" + "}")));
    }

    public static string Delete(this Entity entity, bool webAssembly)
    {
        if (entity.Service.Delete != null)
        {
            // Like GetById, but the key values are read from the entity field.
            var args = string.Join(", ", Keys(entity).Select(p => webAssembly ? $"{Template.Variable(Template.CamelCase(Template.ToCandidateIdentifier(p.Name)))}:{Field(entity)}.{p.Name}" : Field(entity) + "." + p.Name));
            return $"var deleteResult = await {ServiceProperty(entity)}.{entity.Service.Delete.Name}({args});";
        }

        // deleteResult is declared in both branches, so later generated code can refer to it.
        return "object deleteResult = null; // TODO: Delete " + Field(entity);
    }

    public static bool EnableConcurrency(this Entity entity, ExpandoObject Model)
    {
        dynamic model = Model;
        // EnableConcurrency must exist on the ExpandoObject; reading a missing member through
        // dynamic throws a runtime binder exception.
        return model.EnableConcurrency && (entity.Service.ServiceType == ServiceType.Database);
    }

    public static string Update(this Entity entity, ExpandoObject Model)
    {
        dynamic model = Model;
        var sb = new StringBuilder();
        // && binds tighter than ||: the result is captured for concurrency under WebAssembly, or
        // on a Read page that has both Update and Create. It is typed dynamic when a grid with
        // form runs under WebAssembly.
        if (EnableConcurrency(entity, Model) && model.WebAssembly || model.PageType == PageType.Read && entity.Service.Update != null && entity.Service.Create != null)
        {
            sb.Append($@"{(Template.DataGridWithForm(model) && model.WebAssembly ? "dynamic" : "var")} result = ");
        }

        if (model.PageType != PageType.Create)
        {
            // On Read pages the keys are read from the entity field; on other pages the bare key
            // names are used.
            var args = Keys(entity).Select(k => (model.WebAssembly ? Template.Variable(Template.CamelCase(Template.ToCandidateIdentifier(k.Name))) + ":" : "") + (model.PageType == PageType.Read ? Field(entity) + "." : "") + k.Name);

            if (model.PageType == PageType.Read && entity.Service.Update != null && entity.Service.Create != null)
            {
                // With both operations present on a Read page, the output becomes "isEdit ? await
                // Svc.Update(keys, field) : await Svc.Create(field)".
                sb.Append("isEdit ? ");
            }

            if (entity.Service.Update != null)
            {
                sb.Append($@"await {ServiceProperty(entity)}.{entity.Service.Update.Name}({string.Join(", ", args)}, {Field(entity)})");
            }
            else
            {
                // On a Read page without Update, nothing is emitted for the update part.
                if (model.PageType != PageType.Read)
                {
                    sb.Append($@"// TODO: Update {Field(entity)}");
                }
            }

            if (model.PageType == PageType.Read && entity.Service.Create != null)
            {
                sb.Append($@" : await {ServiceProperty(entity)}.{entity.Service.Create.Name}({Field(entity)})");
            }
            return sb.ToString();
        }

        // Create pages only insert.
        if (entity.Service.Create != null)
        {
            sb.Append($@"await {ServiceProperty(entity)}.{entity.Service.Create.Name}({Field(entity)})");
        }
        else
        {
            sb.Append($@"// TODO: Insert {Field(entity)}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lower-cased type names that may be emitted as route constraints.
    /// </summary>
    static string[] SupportedRouteKeysTypes = new String[]{"bool", "datetime", "decimal", "double", "float", "guid", "int", "long"};

    public static string RouteKeys(this Entity entity)
    {
        // An int key Id gives "{Id:int}"; a string key Code gives "{Code}".
        return string.Join("/", Keys(entity).Select(c => "{" + c.Name + TypeToRouteKey(c.Type) + "}"));
    }
      
    static string TypeToRouteKey(string type)
    {
        // The match ignores "?" and case, but the appended constraint keeps the "?", so "int?"
        // gives ":int?" and "DateTime" gives ":datetime"; a null type gives "".
        return string.IsNullOrEmpty(SupportedRouteKeysTypes.Where(t => t == type?.Replace("?", "")?.ToLowerInvariant()).FirstOrDefault()) ? "" : (":" + type.ToLowerInvariant());
    }

    public static string PropertyTitle(this EntityProperty property)
    {
        return TitleCase(property.Name);
    }

    public static string TitleCase(this string value)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            char chr = value[i];
            char nxt = value.ElementAtOrDefault(i + 1);
            // A space goes before an uppercase letter that follows earlier output, is not the last
            // character and is followed by a non-uppercase one, and for separator characters.
            // "OrderDate" gives "Order Date", and "CustomerID" stays "CustomerID".
            if (((char.IsUpper(chr) && sb.Length > 0 && !char.IsUpper(nxt) && (i + 1) != value.Length) || char.IsSeparator(chr)))
            {
                sb.Append(' ');
            }
            // Only letters and digits are kept, so "first_name" becomes "firstname".
            if (char.IsLetterOrDigit(chr))
            {
                sb.Append(chr);
            }
        }
        return sb.ToString();
    }

    public static IEnumerable<EntityProperty> EditableProperties(this Entity entity, bool forDataGridColumns = true)
    {
        // Grid columns exclude binary, collection and foreign-key properties; the form variant
        // also drops database-generated and Guid properties.
        if (forDataGridColumns)
        {
            return entity.Properties.Where(p => 
                p.Editable && !p.Type.Contains("byte[]") && 
                !p.Type.Contains("IEnumerable") && 
                !p.Type.Contains("ICollection") && 
                !(entity.Relations?.Any(r => r.ForeignKeys.Contains(p.Name)) == true));
        }
        return entity.Properties.Where(p => !p.DatabaseGenerated && p.Editable && !p.Type.Contains("Guid") && !p.Type.Contains("byte[]") && !p.Type.Contains("IEnumerable") && !p.Type.Contains("ICollection") && 
                            !(entity.Relations?.Any(r => r.ForeignKeys.Contains(p.Name)) == true));
    }

    public static bool TryGetRelation(this Entity entity, EntityProperty property, out Relation relation)
    {
        // Matches on the relation's ClrName, not its navigation name.
        relation = entity.Relations?.FirstOrDefault(r => r.ClrName == property.Name);
        
        return relation != null;
    }

    public static string EntitySetField(this Entity entity, bool legacy)
    {
        // In non-legacy mode the name is the camel-cased set name with leading digits trimmed.
        var field = legacy ? $"get{entity.EntitySetName}Result" : Template.Variable(Template.CamelCase(entity.EntitySetName).TrimStart(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }));

        // When Name equals EntitySetName, "Collection" is appended so the field does not collide
        // with Field, which is derived from the name.
        return entity.Name == entity.EntitySetName ? $"{field}Collection" : field;
    }

    public static string EntitySetCountField(this Entity entity, bool legacy)
    {
        if (!legacy)
        {
            // Non-legacy pages share a single count field.
            return "count";
        }

        return $"get{entity.EntitySetName}Count";
    }

    public static bool HasKeys(this Entity entity)
    {
        // Rest and OpenApi services count as keyed even when no key properties are declared.
        if (entity.Service?.ServiceType == ServiceType.Rest || entity.Service?.ServiceType == ServiceType.OpenApi)
        {
            return true;
        }

        return Keys(entity).Any();
    }
}
