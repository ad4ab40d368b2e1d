/*
 * Looks up component definitions by assembly and type name, and uses them to answer designer
 * questions about hiding, container properties, nested properties, renderers and JSON attributes.
 * Every query goes through FindComponent. FindComponent asks the default registry first, then
 * tries the registry entry for the type's direct base type. Results are cached by type name, and
 * misses are cached as null, until ClearCache empties the cache.
 */
using Radzen.Design;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Radzen.Server;

static public class AssemblyMetadata
{
    /// <summary>
    /// The key is the type name alone, so the assembly name passed with a later lookup does not
    /// change a cached answer.
    /// </summary>
    static IDictionary<string, ComponentDefinition> cache = new Dictionary<string, ComponentDefinition>();

    static public bool IsComponentHidden(string assemblyName, string typeName)
    {
        var ns = ComponentRegistry.Default.FindNamespace(assemblyName, typeName);
        // A hidden namespace hides every component in it, so the component's own flag is not
        // checked.
        if ((ns?.Hidden ?? false))
        {
            return true;
        }

        return FindComponent(assemblyName, typeName)?.Hidden ?? false;
    }

    static public void ClearCache()
    {
        cache.Clear();
    }

    /// <summary>
    /// Returns null when neither the type nor its direct base type is registered. The null is
    /// cached, so later calls skip the reflection lookup.
    /// </summary>
    static public ComponentDefinition FindComponent(string assemblyName, string typeName)
    {
        if (!cache.TryGetValue(typeName, out var component))
        {
            component = ComponentRegistry.Default.FindComponent(assemblyName, typeName);

            if (component == null)
            {
                var type = Reflector.GetType(assemblyName, typeName, false);
                // Only one base level is tried; a grandparent registration is not found here.
                if (type?.BaseType is {} baseType)
                {
                    var baseTypeName = baseType.FullName;
                    // For example, a base type Ns.Grid`1 with parameter TItem becomes
                    // "Ns.Grid<TItem>". The parameter names come from the generic definition, not
                    // the closed type's arguments.
                    if (baseType.IsGenericType) 
                    {
                        var genericType = baseType.GetGenericTypeDefinition();
                        var genericArgs = genericType.GetGenericArguments().Select(arg => arg.Name);
                        
                        baseTypeName = Regex.Replace(
                            genericType.FullName,
                            @"`[0-9]+",
                            $"<{string.Join(", ", genericArgs)}>"
                        );
                    }

                    // The base type's own assembly name is used, which can differ from the
                    // assembly that was passed in.
                    component = ComponentRegistry.Default.FindComponent(baseType.Assembly.GetName().Name, baseTypeName);
                }
            }

            // Set even when component is null, so that failed lookups are remembered too.
            cache[typeName] = component;
        }

        return component;
    }

    static public bool IsContainer(string assemblyName, string typeName, string propertyName)
    {
        var component = FindComponent(assemblyName, typeName);
        var property = component?.FindProperty(propertyName);

        return property != null && property.Has<ContainerAttribute>();
    }

    static public IEnumerable<NestedPropertyAttribute> GetNestedProperties(string assemblyName, string typeName, string propertyName)
    {
        var component = FindComponent(assemblyName, typeName);
        var property = component?.FindProperty(propertyName);

        // Null, not an empty sequence, when the component or the property is unknown.
        return property?.AttributesOfType<NestedPropertyAttribute>();
    }

    static public ComponentRenderer GetRenderer(string assemblyName, string typeName)
    {
        var component = FindComponent(assemblyName, typeName);

        return component?.Renderer;
    }

    static public void WriteAttributes(string assemblyName, string typeName, string attributeName, Utf8JsonWriter writer)
    {
        var component = FindComponent(assemblyName, typeName);
        if (component != null)
        {
			var jsonAttributes = component.FindProperty(attributeName)?.AttributesOfType<JsonAttribute>();
			if (jsonAttributes != null)
			{
				// An empty attribute list writes nothing, so the "attributes" array appears only
				// when there is something to put in it.
				if (jsonAttributes.Any())
				{
					writer.WriteStartArray("attributes");
					foreach (var jsonAttribute in jsonAttributes)
					{
						jsonAttribute.WriteTo(writer);
					}
					writer.WriteEndArray();
				}
			}
        }
    }
}
