/*
 * Reflection helpers for a design-time server. RazorTextSpan wraps the Razor text span type, which
 * is reached only by name. Reflector finds types by assembly and name, closes generic types over
 * placeholder Arg types, and creates default instances. It also reads properties, attributes and
 * enum names. Nearly every lookup goes through the GetValue extension, so each result is computed
 * once per key and reused afterwards.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Radzen.Server
{
    /// <summary>
    /// Every member call is made through reflection on the wrapped span object.
    /// </summary>
    public class RazorTextSpan
    {
        private readonly object span;
        private readonly Type type;

        public RazorTextSpan(object span)
        {
            this.span = span;
            this.type = span.GetType();
        }

        public RazorTextSpan(int start, int length)
        {
            var typeOfSpan = Type.GetType("Microsoft.AspNetCore.Razor.Language.Syntax.TextSpan, Microsoft.AspNetCore.Razor.Language");
            span = Activator.CreateInstance(typeOfSpan, [start, length]);
            type = span.GetType();
        }

        public bool IntersectsWith(int value)
        {
            return (bool)type.GetMethod("IntersectsWith", [typeof(int)]).Invoke(span, [value]);
        }

        /// <summary>
        /// Converts bounds to a length, so bounds 5 and 12 give a span that starts at 5 with length
        /// 7.
        /// </summary>
        public static RazorTextSpan FromBounds(int start, int end)
        {
            var typeOfSpan = Type.GetType("Microsoft.AspNetCore.Razor.Language.Syntax.TextSpan, Microsoft.AspNetCore.Razor.Language");
            var result = Activator.CreateInstance(typeOfSpan, [start, end - start]);

            return new RazorTextSpan(result);
        }

        public int End
        {
            // The property is looked up by reflection again on every access.
            get { return (int)type.GetProperty("End").GetValue(span); }
        }

        public int Start
        {
            get { return (int)type.GetProperty("Start").GetValue(span); }
        }
    }

    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        /// Concurrent callers may both run the factory. TryAdd stores only the first value, but
        /// each caller returns its own.
        /// </summary>
        public static U GetValue<T, U>(this ConcurrentDictionary<T, U> dictionary, T key, Func<U> factory)
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = factory();

                dictionary.TryAdd(key, value);
            }

            return value;
        }
    }

    /// <summary>
    /// Placeholder for the first generic parameter when MakeGenericType closes an open generic
    /// type.
    /// </summary>
    public class Arg0
    {
    }

    public class Arg1
    {
    }

    public class Arg2
    {
    }

    public class Arg3
    {
    }

    public class Arg4
    {
    }

    public class Reflector
    {
        private readonly ConcurrentDictionary<string, object> instanceCache = new();

        private readonly ConcurrentDictionary<object, ConcurrentDictionary<string, System.Reflection.PropertyInfo>> propertyCache = new();

        /// <summary>
        /// Values are cached per instance and property pair, so a value is read once, and later
        /// changes to that property are not seen.
        /// </summary>
        private readonly ConcurrentDictionary<(object, System.Reflection.PropertyInfo), object> valueCache = new();

        private readonly ConcurrentDictionary<Type, string[]> enumCache = new();

        private readonly ConcurrentDictionary<Type, Type[]> genericArgumentCache = new();

        private readonly ConcurrentDictionary<System.Reflection.PropertyInfo, IEnumerable<Attribute>> customAttributeCache = new();

        private readonly ConcurrentDictionary<Type, IEnumerable<System.Reflection.PropertyInfo>> propertiesCache = new();

        /// <summary>
        /// Returns null if no loaded assembly has that name or the type is absent.
        /// </summary>
        public static Type GetType(string assemblyName, string typeName, bool makeGeneric = true)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == assemblyName);

            // "Microsoft.AspNetCore.Components.Forms.InputNumber<Arg0>" -> "Microsoft.AspNetCore.Components.Forms.InputNumber`1"
            // "Microsoft.AspNetCore.Components.Forms.InputNumber<Microsoft.AspNetCore.Components.Endpoints.DynamicComponent>" -> "Microsoft.AspNetCore.Components.Forms.InputNumber`1"
            var match = Regex.Match(typeName, "<[^>]*>");

            if (match.Success)
            {
                // The arity is the comma count plus one, so "Dictionary<Arg0, Arg1>" becomes
                // "Dictionary`2".
                typeName = typeName.Replace(match.Value, $"`{match.Value.Split(",").Length}");
            }

            var type = assembly?.GetType(typeName);

            if (type != null && type.IsGenericType && makeGeneric)
            {
                // If the generic constraints reject the placeholders, the exception is swallowed
                // and the open generic type is returned.
                try
                {
                    type = MakeGenericType(type);
                }
                catch (Exception)
                {
                }
            }

            return type;
        }

        public static Type MakeGenericType(Type type)
        {
            // A type with three parameters becomes closed over Arg0, Arg1 and Arg2; any parameter
            // after the fifth becomes object.
            return type.MakeGenericType(type.GetGenericArguments().Select((_, index) => index switch
            {
                0 => typeof(Arg0),
                1 => typeof(Arg1),
                2 => typeof(Arg2),
                3 => typeof(Arg3),
                4 => typeof(Arg4),
                _ => typeof(object)
            }).ToArray());
        }

        public object GetInstance(string assemblyName, string typeName)
        {
            // A null from Instantiate is cached too, so a failed lookup is never retried for that
            // key.
            var key = $"{assemblyName}.{typeName}";

            return instanceCache.GetValue(key, () => Instantiate(assemblyName, typeName));
        }

        public IEnumerable<System.Reflection.PropertyInfo> GetProperties(Type type)
        {
            // TypeId is excluded, and the result is sorted by name. The array is fetched once, but
            // the filter and sort run again each time the cached sequence is enumerated.
            return propertiesCache.GetValue(type, () => type.GetProperties().Where(property => property.CanRead && property.Name != "TypeId").OrderBy(property => property.Name));
        }

        public System.Reflection.PropertyInfo GetProperty(object instance, Type type, string name)
        {
            if (instance != null)
            {
                return GetProperty(instance, name);
            }
            else if (type != null)
            {
                return GetProperties(type).FirstOrDefault(property => property.Name == name);
            }

            return null;
        }

        public System.Reflection.PropertyInfo GetProperty(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            // Property lookups are cached per instance and then per name, and a missing property
            // is cached as null.
            return propertyCache.GetValue(instance, () => new ConcurrentDictionary<string, System.Reflection.PropertyInfo>()).GetValue(name, () => instance.GetType().GetProperty(name));
        }

        public IEnumerable<Attribute> GetCustomAttributes(System.Reflection.PropertyInfo property)
        {
            // As in GetProperties, the attributes are read once, and the IsSerializable filter
            // runs again on each enumeration.
            return customAttributeCache.GetValue(property, () => property.GetCustomAttributes().Where(IsSerializable));
        }

        private bool IsSerializable(Attribute attribute)
        {
            var type = attribute.GetType();

            // Attributes from Radzen.Design are always kept. A ParameterAttribute is kept only
            // when its CaptureUnmatchedValues is true, and every other attribute is dropped.
            if (type.Namespace == "Radzen.Design")
            {
                return true;
            }
            else if (type.Name == "ParameterAttribute")
            {
                var property = type.GetProperty("CaptureUnmatchedValues");

                if (property != null)
                {
                    return (bool)property.GetValue(attribute);
                }
            }

            return false;
        }

        public string[] GetNames(Type type)
        {
            if (!type.IsEnum)
            {
                // A type that is not an enum is taken to be a Nullable enum and unwrapped to its
                // underlying enum.
                type = Nullable.GetUnderlyingType(type);
            }

            return enumCache.GetValue(type, () => Enum.GetNames(type));
        }

        public Type[] GetGenericArguments(Type type)
        {
            return genericArgumentCache.GetValue(type, () => type.GetGenericArguments());
        }

        public object GetPropertyValue(object instance, System.Reflection.PropertyInfo property)
        {
            if (property == null)
            {
                return null;
            }

            // A getter that throws is cached as null.
            return valueCache.GetValue((instance, property), () =>
            {
                try
                {
                    return property.GetValue(instance);
                }
                catch (Exception)
                {
                    // property is write only
                }

                return null;
            });
        }

        private object Instantiate(string assemblyName, string typeName)
        {
            var type = GetType(assemblyName, typeName, true);

            object instance = null;

            // Returns null when the type is unknown or has no usable parameterless constructor.
            if (type != null)
            {
                try
                {
                    instance = Activator.CreateInstance(type);
                }
                catch
                {
                }
            }

            return instance;
        }
    }
}
