/*
 * Builds sample instances of arbitrary types by reflection. Instantiate first tries a fixed table
 * of simple values. Otherwise GetAllTypes walks the type graph through members, generic arguments,
 * array elements and constructor parameters, and BuildCache constructs five instances of each new
 * concrete type. SetMembers then fills each default-valued member with a table value or the first
 * cached instance of its type. GetFromCache turns the cache into the requested value, building
 * arrays, dictionaries, lists, sets, queryables, tasks and delegates on top of it and falling back
 * to the service provider. The cache belongs to one Generator, while the number counter is static
 * and shared by all of them.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Radzen.Server;

public class Generator
{
    /// <summary>
    /// Ten values cycled by NextNumber; every numeric table type draws from this ring, whatever its
    /// width.
    /// </summary>
    private static readonly int[] numbers = new[] {100, 200, 300, 400, 500, 600, 700, 800, 900, 1000};
    /// <summary>
    /// Static, so the position in numbers is shared by all Generator instances and calls; each
    /// numeric value taken advances it by one.
    /// </summary>
    private static int index;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Producers keyed by full type name; each receives the member name (or null) and a count,
    /// which is the instance slot 0 to 4 when members are filled. Only string uses the name, and
    /// only string and the date and time types use the count; numbers ignore both and take the next
    /// ring value, byte, sbyte and nint are zero, bool is true and Guid is empty.
    /// </summary>
    private static readonly IDictionary<string, Func<string, int, object>> ValuesForKnownTypes = new Dictionary<string, Func<string, int, object>>
    {
        { typeof(string).FullName, (name, count) =>
        {
            // A property Title filled in slot 3 becomes "Title3", slot 0 keeps "Title" with no
            // suffix, and a null name gives "string", "string1" and so on.
            string result = name ?? "string";
            
            if (count > 0)
            {
                result = $"{result}{count}";
            }

            return result;
        }},
        { typeof(Task).FullName, (name, count) => Task.CompletedTask},
        { typeof(ValueTask).FullName, (name, count) => ValueTask.CompletedTask},
        { typeof(Type).FullName, (name, count) => typeof(string)},
        { typeof(object).FullName, (name, count) => new object()},
        { typeof(char).FullName, (name, count) => 'a'},
        { typeof(DateTime).FullName, (name, count) => DateTime.Now.AddDays(count)},
        { typeof(DateTimeOffset).FullName, (name, count) => new DateTimeOffset(DateTime.Now.AddDays(count))},
        { typeof(DateOnly).FullName, (name, count) =>  DateOnly.FromDateTime(DateTime.Now.AddDays(count))},
        { typeof(TimeOnly).FullName, (name, count) => TimeOnly.FromDateTime(DateTime.Now.AddHours(count))},
        { typeof(int).FullName, (name, count) => NextNumber<int>()},
        { typeof(long).FullName, (name, count) => NextNumber<long>()},
        { typeof(short).FullName, (name, count) => NextNumber<short>()},
        { typeof(uint).FullName, (name, count) => NextNumber<uint>()},
        { typeof(ulong).FullName, (name, count) => NextNumber<ulong>()},
        { typeof(ushort).FullName, (name, count) => NextNumber<ushort>()},
        { typeof(decimal).FullName, (name, count) => NextNumber<decimal>()},
        { typeof(double).FullName, (name, count) => NextNumber<double>()},
        { typeof(float).FullName, (name, count) => NextNumber<float>()},
        { typeof(byte).FullName, (name, count) => (byte)0},
        { typeof(sbyte).FullName, (name, count) => (sbyte)0},
        { typeof(bool).FullName, (name, count) => true},
        { typeof(Guid).FullName, (name, count) => Guid.Empty},
        { typeof(Action).FullName, (name, count) => () => { } },
        { typeof(nint).FullName, (name, count) => (nint)0}
    };

    public Generator(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Takes the next ring value and converts it to T: the first call yields 100, the tenth 1000
    /// and the eleventh 100 again. Every ring value fits even a short or ushort, so each numeric
    /// target in the table can hold it.
    /// </summary>
    public static T NextNumber<T>()
    {
        return (T)Convert.ChangeType(numbers[index++ % numbers.Length], typeof(T));
    }

    /// <summary>
    /// Maps a concrete type to the five instances built for it, stored as a typed array; later
    /// Instantiate calls on the same Generator reuse these entries instead of rebuilding them.
    /// </summary>
    readonly IDictionary<Type, IList> cache = new Dictionary<Type, IList>();

    /// <summary>
    /// Fills each public writable property and public writable field of value that still holds its
    /// default, so members already set by a constructor or initializer are kept. Table types get a
    /// direct value with index as the count; anything else goes through GetFromCache. The object is
    /// returned so the caller can store a boxed struct back.
    /// </summary>
    private object SetMembers(Type type, object value, IDictionary<Type, IList> typeCache, int index)
    {
        foreach (PropertyInfo property in GetProperties(type))
        {
            // A property whose getter or setter throws is left as it is, and the remaining members
            // are still filled.
            try
            {
                object propertyValue = property.GetValue(value); 
                if (!ReflectionHelper.IsDefault(property.PropertyType, propertyValue))
                {
                    continue;
                }

                if (TryGetValueForKnownType(property.Name, property.PropertyType, out object knownTypeResult, index))
                {
                    property.SetValue(value, knownTypeResult);
                }
                else
                {
                    // Every member of the same cached type receives the object in slot 0 of that
                    // type's cache, not a different instance per slot.
                    property.SetValue(value, GetFromCache(property.PropertyType, typeCache));
                }
            }
            catch (Exception)
            {
            }
        }

        foreach (FieldInfo field in GetFields(type))
        {
            // Unlike the property reads and writes above, field reads and writes are not wrapped
            // in a try, so an exception here propagates out of SetMembers.
            object fieldValue = field.GetValue(value);
            
            if (ReflectionHelper.IsDefault(field.FieldType, fieldValue))
            {
                if (TryGetValueForKnownType(field.Name, field.FieldType, out object knownTypeResult, index))
                {
                    field.SetValue(value, knownTypeResult);
                }
                else
                {
                    field.SetValue(value, GetFromCache(field.FieldType, typeCache));
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Public instance fields, skipping readonly fields and compiler-generated ones.
    /// </summary>
    private static IEnumerable<FieldInfo> GetFields(Type type)
    {
        return type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
            .Where(f => !f.IsSpecialName && !f.IsInitOnly && f.GetCustomAttribute<CompilerGeneratedAttribute>() == null);
    }

    /// <summary>
    /// Public instance properties accepted by IsValidProperty.
    /// </summary>
    private static IEnumerable<PropertyInfo> GetProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Where(ReflectionHelper.IsValidProperty);
    }

    /// <summary>
    /// Broader than the ValuesForKnownTypes table: it also counts every Task&lt;T&gt;,
    /// ValueTask&lt;T&gt;, delegate and expression type as known. Known types are never collected
    /// or cached; GetFromCache builds the generic ones on demand. A closed name such as
    /// Task`1[[...]] begins with the open name, hence StartsWith.
    /// </summary>
    private static bool IsKnownType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        string? typeName = type.FullName!;

        if (typeName.StartsWith(typeof(Task<>).FullName!))
        {
            return true;
        }

        if (typeName.StartsWith(typeof(ValueTask<>).FullName!))
        {
            return true;
        }

        if (ReflectionHelper.IsDelegate(type))
        {
            return true;
        }

        if (ReflectionHelper.IsExpression(type))
        {
            return true;
        }
        
        return ValuesForKnownTypes.ContainsKey(typeName);
    }

    /// <summary>
    /// Consults only the table, after unwrapping Nullable, so int? receives an int value. It
    /// returns false with a null value for everything else, including Task&lt;T&gt; and delegates.
    /// </summary>
    private static bool TryGetValueForKnownType(string? name, Type type, out object value, int count = 0)
    {
        bool valueHasBeenFound = false;

        value = null;

        type = Nullable.GetUnderlyingType(type) ?? type;

        if (ValuesForKnownTypes.TryGetValue(type.FullName!, out var valueProducer))
        {
            value = valueProducer(name, count);
            valueHasBeenFound = true;
        }

        return valueHasBeenFound;
    }

    /// <summary>
    /// Collects the concrete, non-known types reachable from owner that should get cached
    /// instances. The HashSet both gathers the result and stops recursion: a type is added before
    /// its own members are visited, so a self-referencing or cyclic type graph is walked once.
    /// </summary>
    private static IEnumerable<Type> GetAllTypes(Type owner)
    {
        var types = new HashSet<Type>();

        void Collect(Type type)
        {
            IEnumerable<Type> propertyTypes = GetProperties(type).Select(property => property.PropertyType);

            IEnumerable<Type> fieldTypes = GetFields(type).Select(field => field.FieldType);

            // The type itself is appended so that its own generic arguments, array element and
            // constructor parameters are collected as well.
            foreach (Type t in propertyTypes.Concat(fieldTypes).Append(type))
            {
                var typesToCollect = new List<Type>();

                // Collection types themselves are not cached; only their element types are
                // collected through the generic arguments or the array's element type.
                if (!ReflectionHelper.IsEnumerable(t))
                {
                    typesToCollect.Add(t);
                }

                // Element, generic-argument and constructor-parameter types are inserted ahead of
                // t, so they are visited and added before t itself; for List<Order> only Order is
                // collected.
                if (t.IsArray)
                {
                    typesToCollect.Insert(0, t.GetElementType()!);
                }

                if (t.IsGenericType)
                {
                    foreach (var arg in t.GetGenericArguments())
                    {
                        typesToCollect.Insert(0, arg);
                    }
                }

                var defaultConstructor = GetConstructor(t);

                if (defaultConstructor != null)
                {
                    foreach (var parameter in defaultConstructor.GetParameters())
                    {
                        if (!ReflectionHelper.IsEnumerable(parameter.ParameterType))
                        {
                            typesToCollect.Insert(0, parameter.ParameterType);
                        }
                    }
                }

                foreach (Type typeToCollect in typesToCollect)
                {
                    var underlyingType = Nullable.GetUnderlyingType(typeToCollect) ?? typeToCollect;

                    // Interfaces and abstract types cannot be constructed, so they are never
                    // cached; a member of such a type is later served by a collection branch or
                    // the service provider in GetFromCache.
                    if (!IsKnownType(underlyingType) && !underlyingType.IsInterface && !underlyingType.IsAbstract && !types.Contains(underlyingType))
                    {
                        types.Add(underlyingType);

                        Collect(underlyingType);
                    }
                }
            }
        }

        // A known owner such as Task<Order> or Func<Order> is not walked itself, but its generic
        // arguments are, so Order is still cached.
        if (!IsKnownType(owner))
        {
            Collect(owner);
        }
        else if (owner.IsGenericType)
        {
            foreach (var genericType in owner.GetGenericArguments())
            {
                Collect(genericType);
            }
        }

        return types;
    }

    /// <summary>
    /// Public constructors: the parameterless one if present, otherwise the first one reflection
    /// returns, otherwise null.
    /// </summary>
    private static ConstructorInfo GetConstructor(Type type)
    {
        var constructors = type.GetConstructors();

        return constructors.FirstOrDefault(constructor => constructor.GetParameters().Length == 0) ?? constructors.FirstOrDefault();
    }

    private object CreateInstance(Type type, int depth = 0)
    {
        var constructor = GetConstructor(type);

        // With no public constructor the instance is null, which BuildCache keeps as an empty
        // slot.
        if (constructor == null)
        {
            return null;
        }

        // Each argument comes from GetValue with count 0, so string parameters get "string" and
        // numeric ones draw from the shared ring. The depth is passed on to limit nested
        // constructor calls.
        object[] parameters = constructor.GetParameters().Select(parameter => GetValue(parameter.ParameterType, cache, 0, depth)).ToArray();

        return constructor.Invoke(parameters);
    }

    /// <summary>
    /// Creates five instances of each type that is neither cached nor known, and stores them as a
    /// typed array in both the cache field and the returned map. The returned map holds only the
    /// types added by this call, and that is what Instantiate fills with SetMembers. A constructor
    /// that throws leaves its slot null while the other slots are still tried.
    /// </summary>
    private IDictionary<Type, IList> BuildCache(IEnumerable<Type> types)
    {
        var result = new Dictionary<Type, IList>();

        foreach (var type in types)
        {
            if (!cache.ContainsKey(type) && !IsKnownType(type))
            {
                Array typeInstances = Array.CreateInstance(type, 5);

                for (int i = 0; i < typeInstances.Length; i++)
                {
                    try
                    {
                        object instance = CreateInstance(type, 0);

                        typeInstances.SetValue(instance, i);
                    }
                    catch (Exception)
                    {
                    }
                }

                result[type] = typeInstances;

                cache.Add(type, typeInstances);
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves a single value: a table value with index as the count, else GetFromCache, else a
    /// fresh constructor call. Example: with A(B b) and B(A a), neither cached nor registered,
    /// building A asks for B at depth 0, which constructs B at depth 1, which asks for A, and so on
    /// until depth reaches 5 and a null argument ends the chain.
    /// </summary>
    private object GetValue(Type type, IDictionary<Type, IList> cache, int index, int depth = 0)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (!TryGetValueForKnownType(null, type, out object value, index))
        {
            value = GetFromCache(type, cache);

            if (value == null && depth < 5)
            {
                value = CreateInstance(type, depth + 1);
            }
        }

        return value;
    }

    /// <summary>
    /// A cached type yields its slot-0 instance. Arrays, dictionaries, other generic enumerables,
    /// Task&lt;T&gt;, ValueTask&lt;T&gt;, delegates and expressions are built here, with five
    /// elements for collections. Any other type is requested from the service provider.
    /// </summary>
    private object GetFromCache(Type type, IDictionary<Type, IList> cache)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        object value;
        
        if (cache.TryGetValue(type, out IList? instances))
        {
            // This is null when the first constructor call for the type failed.
            value = instances[0];
        }
        else if (type.IsArray)
        {
            Type elementType = type.GetElementType()!;

            if (cache.TryGetValue(elementType, out IList? elements))
            {
                // The cached typed array itself is returned, so an Order[] receives the five
                // cached Order objects and is the same array the cache holds.
                value = elements;
            }
            else
            {
                // Uncached element types are filled by slot, so a string[] becomes string, string1
                // through string4.
                Array arr = Array.CreateInstance(elementType, 5);

                for (int i = 0; i < 5; i++)
                {
                    arr.SetValue(GetValue(elementType, cache, i), i);
                }

                value = arr;
            }
        }
        else if (ReflectionHelper.IsDictionary(type) || ReflectionHelper.IsReadOnlyDictionary(type))
        {
            Type[] arguments = type.GetGenericArguments();

            // Writable and read-only dictionary types alike are first built as Dictionary<K,V>
            // from the requested type's two generic arguments.
            IDictionary result = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(arguments))!;

            Type keyType = arguments[0];
            
            // Keys use the cached instances of the key type if any exist, else five values by
            // slot; int keys take five consecutive ring values, which never collide.
            if (!cache.TryGetValue(keyType, out IList? keys))
            {
                keys = new List<object>();
                
                for (var i = 0; i < 5; i++)
                {
                    keys.Add(GetValue(keyType, cache, i));
                }
            }

            Type valueType = arguments[1];
            
            if (!cache.TryGetValue(valueType, out IList? values))
            {
                values = new List<object>();
                for (var i = 0; i < 5; i++)
                {
                    values.Add(GetValue(valueType, cache, i));
                }
            }

            for (var i = 0; i < 5; i++)
            {
                // Keys and values pair by position; a duplicate generated key keeps the last value.
                result[keys[i]] = values[i];
            }

            // IsReadOnlyDictionary excludes Dictionary<,>, so only types such as
            // IReadOnlyDictionary<K,V> get the ReadOnlyDictionary wrapper.
            if (ReflectionHelper.IsReadOnlyDictionary(type))
            {
                value = Activator.CreateInstance(typeof(ReadOnlyDictionary<,>).MakeGenericType(arguments), result);
            }
            else
            {
                value = result;
            }
        }
        else if (ReflectionHelper.IsEnumerable(type))
        {
            Type[] arguments = type.GetGenericArguments();

            // Interfaces and sets are filled through a List<T>, while a concrete collection type
            // such as ObservableCollection<T> is constructed as itself. The first generic argument
            // is taken as the element type.
            Type listType = (type.IsInterface || ReflectionHelper.IsSet(type) ? typeof(List<>) : type.GetGenericTypeDefinition()).MakeGenericType(arguments);

            Type listArgument = arguments.First();

            IList list = (IList)CreateInstance(listType, 0)!;

            if (list != null)
            {
                // A cached element type contributes all five cached instances, null slots
                // included; otherwise five values are generated by slot.
                if (cache.TryGetValue(listArgument, out IList? instanceValue))
                {
                    foreach (var instance in instanceValue)
                    {
                        list.Add(instance);
                    }
                }
                else
                {
                    for (int i = 0; i < 5; i++)
                    {
                        list.Add(GetValue(listArgument, cache, i));
                    }
                }
            }

            // An IQueryable<T> is served as the filled list wrapped by AsQueryable, and a set is
            // copied into a new HashSet<T>, where duplicate generated elements collapse.
            if (typeof(IQueryable).IsAssignableFrom(type) && list != null)
            {
                value = list.AsQueryable();
            }
            else if (ReflectionHelper.IsSet(type) && list != null)
            {
                Type hashSetType = typeof(HashSet<>).MakeGenericType(arguments);
                
                value = Activator.CreateInstance(hashSetType, new IList[] { list });
            }
            else
            {
                value = list;
            }
        }
        else if (type.FullName!.StartsWith(typeof(Task<>).FullName!))
        {
            Type resultType = type.GetGenericArguments().First();

            // Produces a completed Task<T> whose result is a table value with count 0, or else the
            // cached or built value of T.
            MethodInfo resultCreator = typeof(Task).GetMethod("FromResult", BindingFlags.Static | BindingFlags.Public)!.MakeGenericMethod(resultType);

            if (!TryGetValueForKnownType(null, resultType, out object resultValue, 0))
            {
                resultValue = GetFromCache(resultType, cache);
            }

            value = resultCreator.Invoke(null, new object[] {resultValue});
        }
        else if (type.FullName!.StartsWith(typeof(ValueTask<>).FullName!))
        {
            Type resultType = type.GetGenericArguments().First();

            // Same construction as the Task<T> branch, through ValueTask.FromResult.
            MethodInfo resultCreator = typeof(ValueTask).GetMethod("FromResult", BindingFlags.Static | BindingFlags.Public)!.MakeGenericMethod(resultType);

            if (!TryGetValueForKnownType(null, resultType, out object resultValue, 0))
            {
                resultValue = GetFromCache(resultType, cache);
            }

            value = resultCreator.Invoke(null, new object[] {resultValue});
        }
        else if (ReflectionHelper.IsDelegate(type))
        {
            // Compiles a lambda that ignores its arguments and returns one value fixed when the
            // lambda was built.
            LambdaExpression lambdaExpression = CreateLambdaExpression(type);

            if (lambdaExpression != null)
            {
                value = lambdaExpression.Compile();
            }
            else
            {
                value = null;
            }
        }
        else if (ReflectionHelper.IsExpression(type) && type.IsGenericType)
        {
            Type[] arguments = type.GetGenericArguments();

            // Expression<TDelegate> receives the uncompiled lambda for its delegate type; an
            // expression type with any other number of generic arguments gets null.
            if (arguments.Length == 1)
            {
                value = CreateLambdaExpression(arguments[0]);
            }
            else
            {
                value = null;
            }
        }
        else
        {
            // Any remaining type, including interfaces and abstract classes that are never cached,
            // is resolved from the injected service provider.
            value = serviceProvider.GetService(type);
        }

        return value;
    }

    /// <summary>
    /// Builds a lambda matching the delegate's Invoke signature with unused parameters. A void
    /// delegate gets an empty body. Otherwise the body is a constant from GetValue, so a
    /// Func&lt;int, string&gt; always returns "string". The Convert is needed because a constant is
    /// typed by its runtime value, or as object when null, not by the declared return type.
    /// </summary>
    private LambdaExpression CreateLambdaExpression(Type type)
    {
        MethodInfo methodInfo = type.GetMethod("Invoke");

        if (methodInfo != null)
        {
            IEnumerable<ParameterExpression> parameterExpressions = methodInfo.GetParameters().Select(p => Expression.Parameter(p.ParameterType));

            Expression body = Expression.Empty();

            if (methodInfo.ReturnType != typeof(void))
            {
                body = Expression.Convert(Expression.Constant(GetValue(methodInfo.ReturnType, cache, 0)), methodInfo.ReturnType);
            }

            return Expression.Lambda(type, body, parameterExpressions);
        }

        return null;
    }

    /// <summary>
    /// Maps a requested type to the type whose cache entry decides whether Instantiate must build:
    /// Order?, Order[] and List&lt;Order&gt; all map to Order.
    /// </summary>
    private static Type GetCacheKey(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        
        if (type.IsArray)
        {
            type = type.GetElementType()!;
        }
        else if (typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
        {
            type = type.GetGenericArguments().First();
        }

        return type;
    }

    /// <summary>
    /// Table types return directly with the given name and count 0, so
    /// Instantiate&lt;string&gt;("Title") gives "Title". Otherwise the type graph is collected and
    /// cached when its cache key is missing, the new instances have their members filled, and the
    /// value comes from GetFromCache; for a plain class that is the instance in slot 0.
    /// </summary>
    public T Instantiate<T>(string? name = null)
    {
        Type type = typeof(T);

        if (TryGetValueForKnownType(name, type, out object? value))
        {
            return (T)value;
        }

        type = Nullable.GetUnderlyingType(type) ?? type;
        
        if (!cache.ContainsKey(GetCacheKey(type)))
        {
            IEnumerable<Type> types = GetAllTypes(type);

            foreach (var item in BuildCache(types))
            {
                for (int i = 0; i < item.Value.Count; i++)
                {
                    // Slots whose constructor failed stay null and are skipped.
                    if (item.Value[i] != null)
                    {
                        // Slot i passes i as the count, so string members differ per slot. Writing
                        // the result back matters for structs: indexing the typed array yields a
                        // boxed copy, SetMembers fills that box, and the assignment stores the
                        // filled value.
                        item.Value[i] = SetMembers(item.Key, item.Value[i]!, cache, i);
                    }
                }
            }
        }

        value = GetFromCache(type, cache);

        return (T)value;
    }
}
