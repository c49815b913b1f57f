/*
 * Entity for a token signing key row in sec.Signing_Key. It holds the Kid, the encrypted private
 * key, the public JWK, a status string, and its added, retire-at and retired-at times.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Token;

public sealed class SigningKey 
{
    [Column("Signing_Key_Id")] public int Id { get; set; }
    
    [Column("Kid")] public string Kid { get; set; } = null!;
    
    [Column("Private_Key_Encrypted")] public string PrivateKeyEncrypted { get; set; } = null!;
    
    [Column("Public_Jwk")] public string PublicJwk { get; set; } = null!;
    
    [Column("Status")] public string Status { get; set; } = null!;
    
    [Column("Added")] public DateTime Added { get; set; }
    
    /// <summary>
    /// RetireAt and RetiredAt are separate nullable times, so either can be set without the other.
    /// </summary>
    [Column("Retire_At")] public DateTime? RetireAt { get; set; }
    
    [Column("Retired_At")] public DateTime? RetiredAt { get; set; }
}
