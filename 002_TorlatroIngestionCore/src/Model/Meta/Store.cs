/*
 * Storage target with a key string, a store type, a default flag and its links to data sources.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class Store
{
    [Column("Store_Id")]
    public int StoreId { get; set; }

    /// <summary>
    /// Declared non-nullable, so EF Core maps Store_Key as a required column and saving a store
    /// with it still null fails.
    /// </summary>
    [Column("Store_Key")]
    public string StoreKey { get; set; } = null!;

    [Column("Store_Type_Id")]
    public int StoreTypeId { get; set; }

    [Column("Is_Default")]
    public bool IsDefault { get; set; }

    public CStoreType StoreType { get; set; } = null!;

    public ICollection<RDataSourceStore> DataSourceStores { get; set; } = new HashSet<RDataSourceStore>();
}
