/*
 * Entity for one tenant API token row in sec.Api_Token. It holds the token text, role, name, a
 * revocation flag, added and expiration times, and the owning Tenant.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Model.Token;

public sealed class ApiToken 
{
    [Column("Api_Token_Id")] public int Id { get; set; }
    [Column("Tenant_Id")] public int TenantId { get; set; }
    [Column("Token")] public string Token { get; set; } = null!;
    [Column("Role")] public string Role { get; set; } = null!;
    [Column("Name")] public string Name { get; set; } = null!;
    /// <summary>
    /// Revocation is a flag here, whereas AdminToken records a revocation time.
    /// </summary>
    [Column("Is_Revoked")] public bool IsRevoked { get; set; }
    [Column("Added")] public DateTime Added { get; set; }
    [Column("Expiration")] public DateTime Expiration { get; set; }

    public Tenant Tenant { get; set; } = null!;
}
