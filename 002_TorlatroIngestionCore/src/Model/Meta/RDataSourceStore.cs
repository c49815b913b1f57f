/*
 * Link entity between a data source and a store, with both ids forming its key and a navigation to
 * each.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RDataSourceStore
{
    [Column("Data_Source_Id")]
    public int DataSourceId { get; set; }

    [Column("Store_Id")]
    public int StoreId { get; set; }

    public DataSource DataSource { get; set; } = null!;

    public Store Store { get; set; } = null!;
}
