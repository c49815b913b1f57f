/*
 * Link between a data source version and a message version, carrying a processing order and an
 * optional tenant id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RDataSourceVersionMessageVersion
{
    [Column("Data_Source_Version_Id")]
    public int DataSourceVersionId { get; set; }

    [Column("Message_Version_Id")]
    public int MessageVersionId { get; set; }

    [Column("Processing_Order")]
    public int ProcessingOrder { get; set; }

    /// <summary>
    /// Nullable, and the configuration defines no tenant relationship for it, so no foreign key is
    /// set up for this column.
    /// </summary>
    [Column("Tenant_Id")]
    public int? TenantId { get; set; }

    public CMessageVersion CMessageVersion { get; set; } = null!;

    public CDataSourceVersion CDataSourceVersion { get; set; } = null!;
}
