/*
 * Type tests that the sample-data generator uses to decide how to build a value. They report
 * whether a type is a collection, set, dictionary, delegate or expression, whether a property may
 * be written, and whether a value still equals its type's default.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace Radzen.Server;

public static class ReflectionHelper
{
    /// <summary>
    /// True when type is a closed generic whose definition baseType accepts, or when any of its
    /// interfaces matches; HashSet&lt;int&gt; matches ISet&lt;&gt; through its ISet&lt;int&gt;
    /// interface. A type that is not itself generic always returns false, even when it derives from
    /// a generic collection.
    /// </summary>
    private static bool IsGenericTypeDefinition(Type baseType, Type type)
    {
        if (type.IsGenericType)
        {
            Type genericTypeDefinition = type.GetGenericTypeDefinition();

            if (baseType.IsAssignableFrom(genericTypeDefinition))
            {
                return true;
            }

            return type.GetInterfaces().Any(@interface => IsGenericTypeDefinition(baseType, @interface));
        }
        return false;
    }

    public static bool IsEnumerable(Type type)
    {
        return type.IsArray || IsGenericTypeDefinition(typeof(IEnumerable), type);
    }

    public static bool IsSet(Type type)
    {
        return IsGenericTypeDefinition(typeof(ISet<>), type);
    }

    public static bool IsDictionary(Type type)
    {
        return IsGenericTypeDefinition(typeof(IDictionary<,>), type);
    }

    public static bool IsReadOnlyDictionary(Type type)
    {
        // Dictionary<,> also implements IReadOnlyDictionary<,>, so it is excluded here and treated
        // as a writable dictionary.
        return IsGenericTypeDefinition(typeof(IReadOnlyDictionary<,>), type) && !IsGenericTypeDefinition(typeof(Dictionary<,>), type);
    }

    public static bool IsDelegate(Type type)
    {
        return typeof(Delegate).IsAssignableFrom(type);
    }

    public static bool IsExpression(Type type)
    {
        return typeof(Expression).IsAssignableFrom(type);
    }

    public static bool IsValidProperty(PropertyInfo property)
    {
        // Indexers and component [Parameter] or [CascadingParameter] properties are rejected, so
        // generated data never writes them.
        return property.CanWrite && property.CanRead && property.GetIndexParameters().Length == 0 &&
               property.GetCustomAttribute<ParameterAttribute>() == null && property.GetCustomAttribute<CascadingParameterAttribute>() == null;
    }

    public static bool IsNumber(Type type)
    {
        TypeCode typeCode = Type.GetTypeCode(type);
        switch (typeCode)
        {
            case TypeCode.Byte:
            case TypeCode.SByte:
            case TypeCode.UInt16:
            case TypeCode.UInt32:
            case TypeCode.UInt64:
            case TypeCode.Int16:
            case TypeCode.Int32:
            case TypeCode.Int64:
            case TypeCode.Decimal:
            case TypeCode.Double:
            case TypeCode.Single:
                return true;
            default:
                return false;
        }
    }

    public static bool IsDefault(Type type, object? value)
    {
        if (value == null)
        {
            return true;
        }

        if (type.IsValueType)
        {
            if (IsNumber(type))
            {
                // Boxed numbers compare by type, so the value is read as a double: a long, double
                // or enum zero is default as an int zero is.
                return Convert.ToDouble(value) == 0;
            }
            // Other value types compare with a fresh default instance, so false, Guid.Empty or
            // DateTime.MinValue count as default.
            return value.Equals(Activator.CreateInstance(type));
        }

        // A non-null reference value is never default, not even an empty string.
        return false;
    }
}
