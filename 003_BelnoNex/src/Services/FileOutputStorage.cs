/*
 * Satisfies the ingestion output storage interface without writing anything anywhere.
 */
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Storage;

namespace BelnoNex.Services;

public sealed class FileOutputStorage : IIngestionOutputStorage
{
    public Task Store(IEnumerable<(int, string, IngestionDataType)> result, string storeKey, int messageVersionId, int ingestionRunId)
    {
        // Every argument is ignored, and callers get an already completed task at once.
        return Task.CompletedTask;
    }
}
