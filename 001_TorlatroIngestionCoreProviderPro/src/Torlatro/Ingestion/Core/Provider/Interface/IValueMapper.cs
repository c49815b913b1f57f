using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Interface;

public interface IValueMapper
{
    /// <summary>
    /// Writes one non-null column value; index is the column position in the row.
    /// </summary>
    void Write(JsonTextWriter writer, object? value, int index);
}
