/*
 * Entity Framework entity for one admin token row. Each property maps to a snake-case column
 * through its Column attribute. The table, the key and the length limits are set in
 * AdminTokenEntityTypeConfiguration.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class AdminToken 
{
    [Column("Admin_Token_Id")] public int AdminTokenId { get; set; }
    
    [Column("Token_Hash")] public string TokenHash { get; set; } = null!;
    
    [Column("Name")] public string Name { get; set; } = null!;
    
    [Column("Created")] public DateTime Created { get; set; }
    
    [Column("Expires")] public DateTime Expires { get; set; }
    
    /// <summary>
    /// Nullable, unlike Expires, so a token row can exist with no revocation time recorded.
    /// </summary>
    [Column("Revoked")] public DateTime? Revoked { get; set; }
    
    [Column("Last_Used")] public DateTime? LastUsed { get; set; }
    
    [Column("Description")] public string? Description { get; set; }
}
