/*
 * Builds C# identifiers and call expressions as strings from an entity property's EntitySetName
 * for use in generated code. Field and LookupData camel-case the set name, and LookupData appends
 * "For" and the foreign key first. The two Initialize methods emit a Get{EntitySetName}(...) call
 * as text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Radzen.Design
{
    public static class EntityPropertyExtensions
    {
        public static string Field(this EntityProperty property)
        {
            return Radzen.Design.Template.CamelCase(property.EntitySetName);
        }

        public static string LookupData(this EntityProperty property, string foreignKey)
        {
            return Radzen.Design.Template.CamelCase($@"{property.EntitySetName}For{foreignKey}");
        }

        public static string InitializeNavigationProperty(this EntityProperty property, bool enableLookupPageSortFilter, bool webAssembly)
        {
            // When webAssembly is false, args stays empty and the result is
            // "Get{EntitySetName}()".
            var args = $@"";

            var parameters = new List<string>();

            if (webAssembly)
            {
                parameters.Add(@$"top: args.Top");
                parameters.Add(@$"skip: args.Skip");
                parameters.Add(@$"count:args.Top != null && args.Skip != null");
                // Emits an OData contains filter on RelatedDisplayProperty; when args.Filter is
                // null or empty at run time, the search text becomes an empty string.
                parameters.Add(@$"filter: $""contains({property.RelatedDisplayProperty}, '{{(!string.IsNullOrEmpty(args.Filter) ? args.Filter : """")}}')""");
                parameters.Add(@$"orderby: $""{{args.OrderBy}}""");
                
                args = parameters.Any() ? string.Join(", ", parameters) : "";
            }

            return @$"Get{property.EntitySetName}({args})";
        }

        public static string InitializeNavigationPropertyValue(this EntityProperty property, EntityProperty foreignKeyProperty, string primaryKey, string value)
        {
            // String keys are quoted: with primaryKey "Id" and value "x", this gives Id eq '{x}',
            // which becomes Get{EntitySetName}(filter: $"Id eq '{x}'") so that x is evaluated by
            // the generated code.
            var filter = foreignKeyProperty.Type == @"string" ? $"{primaryKey} eq '{{{value}}}'" : $"{primaryKey} eq {{{value}}}";

            return $@"Get{property.EntitySetName}(filter: $""{filter}"")";
        }
    }
}
