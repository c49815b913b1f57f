using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Torlatro.Ingestion.Core.Model.Meta.Base;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// A dataSourceType has a string enum key which should be the same in the TORLATRO software. A dataSourceType is paired with a dataSourceVersion.
/// </summary>
public sealed class CDataSourceType : VersionEntity {
    /// <summary>
    /// Each type belongs to one provider and one tenant; its versions hang off DataSourceVersions.
    /// </summary>
    [Column("Data_Source_Type_Id")] public int DataSourceTypeId { get; set; }

    [Column("Enum_Key")] public string EnumKey { get; set; } = null!;

    [Column("Provider_Id")] public int ProviderId { get; set; }

    [Column("Tenant_Id")] public int TenantId { get; set; }

    /// <summary>
    /// Nullable navigation even though ProviderId is a non-nullable int.
    /// </summary>
    public CProvider? CProvider { get; set; }

    public ICollection<RDataSourceTypeMessageType> DataSourceTypeMessageTypes { get; set; } = new HashSet<RDataSourceTypeMessageType>();

    public ICollection<CDataSourceVersion> DataSourceVersions { get; set; } = new HashSet<CDataSourceVersion>();
}
