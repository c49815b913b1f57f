/*
 * Maps worker enrollment tokens to Enrollment_Token in schema di, storing hashes of the token and
 * a nonce along with creation, expiry and consumption times and an optional tenant Guid. The
 * configuration caps string lengths and lets the database fill Created on insert.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// A hashed-at-rest single-use worker enrollment token. ExpectedName pins the enrolling worker's name;
/// NonceHash pins the worker's identity. Created carries a SYSUTCDATETIME() default.
/// </summary>
public sealed class EnrollmentToken
{
    [Column("Enrollment_Token_Id")]
    public int EnrollmentTokenId { get; set; }

    [Column("Token_Hash")]
    public string? TokenHash { get; set; }

    /// <summary>The worker name this token may enroll.</summary>
    [Column("Expected_Name")]
    public string? ExpectedName { get; set; }

    [Column("Created_Tenant_Uuid")]
    public Guid? CreatedTenantUuid { get; set; }

    [Column("Nonce_Hash")]
    public string? NonceHash { get; set; }

    [Column("Created")]
    public DateTime Created { get; set; }

    [Column("Expires")]
    public DateTime Expires { get; set; }

    [Column("Consumed")]
    public DateTime? Consumed { get; set; }

    [Column("Description")]
    public string? Description { get; set; }
}

public sealed class EnrollmentTokenEntityTypeConfiguration : IEntityTypeConfiguration<EnrollmentToken>
{
    public void Configure(EntityTypeBuilder<EnrollmentToken> builder)
    {
        builder.ToTable("Enrollment_Token", "di")
            .HasKey(e => e.EnrollmentTokenId);

        // These caps set the column sizes EF Core uses when it builds the schema and sizes
        // parameters.
        builder.Property(e => e.TokenHash).HasMaxLength(128);
        builder.Property(e => e.ExpectedName).HasMaxLength(256);
        builder.Property(e => e.NonceHash).HasMaxLength(128);
        builder.Property(e => e.Description).HasMaxLength(200);

        // With ValueGeneratedOnAdd and a SQL default, EF Core leaves Created out of the insert
        // while it still holds the CLR default, so the server's UTC time is stored and read back
        // into the entity.
        builder.Property(e => e.Created)
            .ValueGeneratedOnAdd()
            .HasDefaultValueSql("SYSUTCDATETIME()");
    }
}
