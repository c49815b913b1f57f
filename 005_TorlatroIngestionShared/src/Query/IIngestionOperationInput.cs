using System.Collections.Generic;
using Torlatro.Ingestion.Shared.Enums;
namespace Torlatro.Ingestion.Shared.Query;
/// <summary>
/// Shared input contract for ingestion fetch and test operations.
/// </summary>
public interface IIngestionOperationInput
{
    string IngestionRunKey { get; }
    string ProviderKey { get; }
    IngestionFormatType Format { get; }
    /// <summary>
    /// Per-operation and default dictionaries are exposed separately. Nothing in this contract
    /// defines which one wins when both hold the same key.
    /// </summary>
    IReadOnlyDictionary<string, object> ConnectionOptions { get; }
    IReadOnlyDictionary<string, object> Settings { get; }
    IReadOnlyDictionary<string, object> DefaultConnectionOptions { get; }
    IReadOnlyDictionary<string, object> DefaultSettings { get; }
    IReadOnlyCollection<IngestionQueryVm> Queries { get; }
    string Identifier { get; }

    /// <summary>
    /// Returns the storage key (folder path) for this operation. Do not use as a browser URL.
    /// </summary>
    string GetFolderPath();
}
