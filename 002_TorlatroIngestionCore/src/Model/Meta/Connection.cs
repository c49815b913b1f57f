/*
 * Maps a connection row to table Connection in schema di and wires its four parents, Tenant,
 * CProvider, CConnectionType and CConnectionState, each through a non-nullable integer foreign
 * key. It implements ITenantOwned, carries a Guid beside the integer key, and holds user-supplied
 * definition JSON. DataSource rows point back to it through ConnectionId, as
 * DataSourceEntityTypeConfiguration declares.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// Shared, reusable address+credentials for an external origin; many Data_Source rows consume one Connection.
/// </summary>
public sealed class Connection : ITenantOwned
{
    [Column("Connection_Id")]
    public int ConnectionId { get; set; }

    /// <summary>
    /// A Guid identity separate from the integer key ConnectionId; no value generation is
    /// configured for it here, so it keeps whatever value is assigned.
    /// </summary>
    [Column("UUID")]
    public Guid Uuid { get; set; }

    [Column("Tenant_Id")]
    public int TenantId { get; set; }

    [Column("Provider_Id")]
    public int ProviderId { get; set; }

    [Column("Connection_State_Id")]
    public int ConnectionStateId { get; set; }

    [Column("Connection_Type_Id")]
    public int ConnectionTypeId { get; set; }

    [Column("Name")]
    public string? Name { get; set; }

    /// <summary>User supplied config JSON.</summary>
    [Column("Definition_JSON")]
    public string DefinitionJson { get; set; } = null!;

    /// <summary>
    /// Reference navigations start as null! only to quiet nullable warnings; they stay null until
    /// EF Core loads them or a caller sets them.
    /// </summary>
    public Tenant Tenant { get; set; } = null!;

    public CProvider Provider { get; set; } = null!;

    public CConnectionType ConnectionType { get; set; } = null!;

    public CConnectionState ConnectionState { get; set; } = null!;

    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();
}

public sealed class ConnectionEntityTypeConfiguration : IEntityTypeConfiguration<Connection>
{
    public void Configure(EntityTypeBuilder<Connection> builder)
    {
        builder.ToTable("Connection", "di")
            .HasKey(e => e.ConnectionId);

        // Each of the four relationships below uses a non-nullable int key, so EF Core treats all
        // of them as required.
        builder
            .HasOne(e => e.Tenant)
            .WithMany(e => e.Connections)
            .HasForeignKey(e => e.TenantId);

        builder
            .HasOne(e => e.Provider)
            .WithMany(e => e.Connections)
            .HasForeignKey(e => e.ProviderId);

        builder
            .HasOne(e => e.ConnectionState)
            .WithMany(e => e.Connections)
            .HasForeignKey(e => e.ConnectionStateId);

        builder
            .HasOne(e => e.ConnectionType)
            .WithMany(e => e.Connections)
            .HasForeignKey(e => e.ConnectionTypeId);
    }
}
