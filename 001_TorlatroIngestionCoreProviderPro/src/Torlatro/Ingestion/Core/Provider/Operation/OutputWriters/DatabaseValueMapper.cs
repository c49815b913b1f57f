/*
 * Picks a write action per column index from the mapping function and caches it, so later rows
 * reuse whatever the column's first value chose.
 */
using Newtonsoft.Json;

using Torlatro.Ingestion.Core.Provider.Interface;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

public sealed class DatabaseValueMapper(Func<Type, Action<JsonTextWriter, object?>> mapping) : IValueMapper
{
    private readonly Func<Type, Action<JsonTextWriter, object?>> _mapping = mapping;
    private readonly Dictionary<int, Action<JsonTextWriter, object?>> _mappingCache = [];

    public void Write(JsonTextWriter writer, object? value, int index)
    {
        if (!_mappingCache.TryGetValue(index, out var action))
        {
            // A null first value picks the action for object, which then serves the whole column.
            action = _mapping(value?.GetType() ?? typeof(object));
            _mappingCache.Add(index, action);
        }

        action(writer, value);
    }
}
