/*
 * Lookup entity for an ingestion format, named by EnumKey with an optional Code. It is linked to
 * the data sources that use it and to its store-type pairings through RIngestionFormatStoreType.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// The file format a connection posts its payload as.
/// </summary>
public sealed class CIngestionFormat 
{
    [Column("Ingestion_Format_Id")]
    public int IngestionFormatId { get; set; }

    [Column("Enum_Key")]
    public string EnumKey { get; set; } = null!;

    /// <summary>
    /// Nullable, so a format may have an EnumKey and no code.
    /// </summary>
    [Column("Code")]
    public string? Code { get; set; }

    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();

    public ICollection<RIngestionFormatStoreType> IngestionFormatStoreTypes { get; set; } = new HashSet<RIngestionFormatStoreType>();
}
