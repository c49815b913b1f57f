/*
 * Links a data source id to a store by id, key and type key.
 */
namespace Torlatro.Ingestion.Core.Ingestion;

public sealed class IngestionStoreVm
{
    public int DataSourceId { get; set; }

    public int StoreId { get; set; }

    public string? StoreKey { get; set; }

    public string? StoreTypeKy { get; set; }
}
