/*
 * Lets an entity give an optional unique id and its values as one row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IRowable
{
    string? UniqueId { get; }

    object?[] ToRow();
}
