/*
 * Writes each value with the JSON writer's own type handling and ignores the column index.
 */
using Newtonsoft.Json;

using Torlatro.Ingestion.Core.Provider.Interface;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

public sealed class SimpleValueMapper : IValueMapper
{
    public void Write(JsonTextWriter writer, object? value, int index)
    {
        writer.WriteValue(value);
    }
}
