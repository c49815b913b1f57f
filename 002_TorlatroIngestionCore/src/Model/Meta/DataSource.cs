using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// One concrete ingestible input bound to a tenant and a connection.
/// </summary>
public sealed class DataSource : ITenantOwned
{
    /// <summary>
    /// Internal numeric key; Uuid carries the row's separate Guid identity.
    /// </summary>
    [Column("Data_Source_Id")]
    public int DataSourceId { get; set; }

    [Column("UUID")]
    public Guid Uuid { get; set; }

    [Column("Ident")]
    public string? Identifier { get; set; }

    /// <summary>
    /// Owning tenant for ITenantOwned; it stays independent of the tenant stored on the referenced
    /// Connection.
    /// </summary>
    [Column("Tenant_Id")]
    public int TenantId { get; set; }

    [Column("Connection_Id")]
    public int ConnectionId { get; set; }

    /// <summary>
    /// Required link to CDataSourceState.
    /// </summary>
    [Column("Data_Source_State_Id")]
    public int DataSourceStateId { get; set; }

    [Column("Ingestion_Format_Id")]
    public int IngestionFormatId { get; set; }

    /// <summary>
    /// Required link to CDataSourceVersion.
    /// </summary>
    [Column("Data_Source_Version_Id")]
    public int DataSourceVersionId { get; set; }

    /// <summary>
    /// CIngestionRuntimeType of this data source's ingestion lifecycle.
    /// </summary>
    [Column("Ingestion_Runtime_Type_Id")]
    public int RuntimeTypeId { get; set; }

    /// <summary>
    /// Worker id that currently owns this data source.
    /// </summary>
    [Column("Worker_Id")]
    public int WorkerId { get; set; }

    /// <summary>
    /// Human-readable name of the data source.
    /// </summary>
    [Column("Name")]
    public string? Name { get; set; }

    /// <summary>
    /// Free-text description of the data source.
    /// </summary>
    [Column("Description")]
    public string? Description { get; set; }

    /// <summary>
    /// Non-nullable, so it must be set before insert; no database default is configured here.
    /// </summary>
    [Column("Registered_At")]
    public DateTime RegisteredAt { get; set; }

    /// <summary>
    /// Optional schedule instruction, e.g. an interval or a cron string.
    /// </summary>
    [Column("Schedule")]
    public string? Schedule { get; set; }

    /// <summary>
    /// Per-data-source settings JSON.
    /// </summary>
    [Column("Settings_JSON")]
    public string? Settings { get; set; }

    /// <summary>When a restart was requested; RestartRequestedBy is who or what asked.</summary>
    [Column("Restart_Requested_At")]
    public DateTime? RestartRequestedAt { get; set; }

    /// <summary>
    /// Set together with RestartRequestedAt; both null means no restart is pending.
    /// </summary>
    [Column("Restart_Requested_By")]
    public string? RestartRequestedBy { get; set; }

    public Tenant Tenant { get; set; } = null!;

    public Connection Connection { get; set; } = null!;

    public CDataSourceVersion DataSourceVersion { get; set; } = null!;

    public CDataSourceState DataSourceState { get; set; } = null!;

    public CIngestionFormat IngestionFormat { get; set; } = null!;

    /// <summary>
    /// Declared nullable, yet WorkerId is a non-nullable int, so the relationship is mapped as
    /// required and 0 would need a matching worker row.
    /// </summary>
    public Worker? Worker { get; set; }

    /// <summary>
    /// Navigation for RuntimeTypeId, which maps to Ingestion_Runtime_Type_Id, so the property name
    /// differs from its column.
    /// </summary>
    public CIngestionRuntimeType RuntimeType { get; set; } = null!;

    /// <summary>
    /// Join rows linking this data source to its stores.
    /// </summary>
    public ICollection<RDataSourceStore> RDataSourceStores { get; set; } = new HashSet<RDataSourceStore>();

    public ICollection<IngestionRun> Ingestions { get; set; } = new HashSet<IngestionRun>();
}

public sealed class DataSourceEntityTypeConfiguration : IEntityTypeConfiguration<DataSource>
{
    public void Configure(EntityTypeBuilder<DataSource> builder)
    {
        // Every foreign key below is a non-nullable int, so each relationship is required.
        builder.ToTable("Data_Source", "di")
            .HasKey(e => e.DataSourceId);

        builder
            .HasOne(e => e.Tenant)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.TenantId);

        builder
            .HasOne(e => e.DataSourceVersion)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.DataSourceVersionId);

        builder
            .HasOne(e => e.Connection)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.ConnectionId);

        builder
            .HasOne(e => e.DataSourceState)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.DataSourceStateId);

        builder
            .HasOne(e => e.IngestionFormat)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.IngestionFormatId);

        builder
            .HasOne(e => e.Worker)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.WorkerId);

        // The explicit foreign key is needed because RuntimeTypeId does not match the principal
        // key's name, IngestionRuntimeTypeId.
        builder
            .HasOne(e => e.RuntimeType)
            .WithMany(e => e.DataSources)
            .HasForeignKey(e => e.RuntimeTypeId);
    }
}
