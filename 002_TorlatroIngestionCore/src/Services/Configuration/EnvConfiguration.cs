using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// One environment configuration value: a key within a namespace such as <c>di.config.worker</c>.
/// </summary>
public sealed class EnvConfiguration
{
    [Column("Env_Configuration_Id")]
    public int EnvConfigurationId { get; set; }

    [Column("Namespace")]
    public string Namespace { get; set; } = null!;

    [Column("Key")]
    public string Key { get; set; } = null!;

    /// <summary>
    /// Plain text for scalar settings, JSON for record settings.
    /// </summary>
    [Column("Value")]
    public string? Value { get; set; }
}

public sealed class EnvConfigurationEntityTypeConfiguration : IEntityTypeConfiguration<EnvConfiguration>
{
    public void Configure(EntityTypeBuilder<EnvConfiguration> builder)
    {
        builder.ToTable("Env_Configuration", "di")
            .HasKey(e => e.EnvConfigurationId);
    }
}
