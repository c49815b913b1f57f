/*
 * Link between an ingestion format and a store type; the two ids together form the key, with a
 * navigation to each.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RIngestionFormatStoreType
{
    [Column("Ingestion_Format_Id")]
    public int IngestionFormatId { get; set; }

    [Column("Store_Type_Id")]
    public int StoreTypeId { get; set; }

    public CIngestionFormat IngestionFormat { get; set; } = null!;

    public CStoreType StoreType { get; set; } = null!;
}
