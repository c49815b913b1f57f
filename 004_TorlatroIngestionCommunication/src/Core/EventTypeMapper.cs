/*
 * Keeps a process-wide, two-way map between CLR types and event type name strings, held in one
 * static instance with two concurrent dictionaries. By default a name is the type's full name with
 * dots turned into underscores, so class Foo in namespace A.B becomes "A_B_Foo". ToName fills both
 * directions lazily on first use. ToType resolves an unknown name by turning underscores back into
 * dots and scanning the loaded assemblies. AddCustomMap overwrites both directions, so a
 * registered name replaces the default one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventTypeMapper
{
    private static readonly EventTypeMapper Instance = new();

    private readonly ConcurrentDictionary<Type, string> _typeNameMap = new();
    private readonly ConcurrentDictionary<string, Type> _typeMap = new();

    public static void AddCustomMap<T>()
    {
        AddCustomMap(typeof(T), ToFullName(typeof(T)));
    }

    public static void AddCustomMap<T>(string mappedEventTypeName)
    {
        AddCustomMap(typeof(T), mappedEventTypeName);
    }

    public static void AddCustomMap(Type eventType, string mappedEventTypeName)
    {
        // A later call for the same type replaces its name, but the earlier name stays in the
        // name-to-type map and still points to this type.
        Instance._typeNameMap.AddOrUpdate(eventType, mappedEventTypeName, (_, __) => mappedEventTypeName);

        Instance._typeMap.AddOrUpdate(mappedEventTypeName, eventType, (_, __) => eventType);
    }

    public static string ToName<TEventType>()
    {
        return ToName(typeof(TEventType));
    }

    public static string ToName(Type eventType)
    {
        // Under contention the factory may run more than once, but each run writes the same pair.
        return Instance._typeNameMap.GetOrAdd(
            eventType,
            _ =>
            {
                var typeName = ToFullName(eventType);
                Instance._typeMap.AddOrUpdate(typeName, eventType, (_, __) => eventType);
                return typeName;
            }
        );
    }

    public static Type? ToType(string eventTypeName)
    {
        // The lookup for "A_B_Foo" becomes a scan for "A.B.Foo". TryAdd leaves any name already
        // registered for the found type unchanged.
        return Instance._typeMap.GetOrAdd(
            eventTypeName,
            _ =>
            {
                // Building of full name after underscores are restored to .
                var type = GetFirstMatchingTypeFromCurrentDomainAssembly(eventTypeName.Replace("_", "."));
                // The null result is stored under this name, so later lookups of the same name
                // return null without scanning again.
                if (type == null) return null!;
                Instance._typeNameMap.TryAdd(type, eventTypeName);
                return type;
            }
        );
    }

    private static Type? GetFirstMatchingTypeFromCurrentDomainAssembly(string typeName)
    {
        // Assemblies are scanned in load order and a type matches by full or simple name, so the
        // first type with that simple name in any assembly wins.
        return AppDomain
            .CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(GetLoadableTypes)
            .FirstOrDefault(x => x.FullName == typeName || x.Name == typeName);
    }

    private static IEnumerable<Type> GetLoadableTypes(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException e)
        {
            // The array returned by the exception holds nulls for types that failed to load;
            // OfType drops them and keeps the loadable ones.
            return e.Types.OfType<Type>();
        }
    }

    /// <summary>
    /// Determines whether the specified event type name is mapped to the given type.
    /// </summary>
    /// <typeparam name="T">Type</typeparam>
    /// <param name="eventTypeName">Type of the event.</param>
    /// <returns>
    /// <c>true</c> if the specified event type name exists; otherwise, <c>false</c>.
    /// </returns>
    public static bool Exists<T>(string eventTypeName)
    {
        // Only reads the map, so a name not yet resolved through ToType or registered returns
        // false without a scan.
        return Instance._typeMap.TryGetValue(eventTypeName, out var type) && type == typeof(T);
    }

    private static string ToFullName(Type type)
    {
        // Only dots are replaced, so the '+' in a nested type's full name stays.
        return type.FullName!.Replace(".", "_");
    }
}
