/*
 * Entity for one version of a data source type. It holds a version string and optional options
 * JSON, and is tied to its CDataSourceType by DataSourceTypeId. It also lists the data sources
 * built on this version and its links to message versions.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Torlatro.Ingestion.Core.Model.Meta.Base;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CDataSourceVersion : VersionEntity {
    [Column("Data_Source_Version_Id")] public int DataSourceVersionId { get; set; }

    /// <summary>
    /// Foreign key that CDataSourceVersionTypeEntityTypeConfiguration ties to DataSourceType.
    /// </summary>
    [Column("Data_Source_Type_Id")] public int DataSourceTypeId { get; set; }

    /// <summary>
    /// Stored as text, so versions sort and compare as strings; "10" orders before "9".
    /// </summary>
    [Column("Version")] public string Version { get; set; } = null!;

    /// <summary>
    /// Nullable raw JSON text; a version may carry no options at all.
    /// </summary>
    [Column("Options_JSON")] public string? OptionsJson { get; set; }

    [Column("Tenant_Id")] public int TenantId { get; set; }

    public CDataSourceType DataSourceType { get; set; } = null!;

    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();

    public ICollection<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions { get; set; } = new HashSet<RDataSourceVersionMessageVersion>();
}
