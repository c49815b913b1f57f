/*
 * Record holding an optional master key string, null when none is set.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public sealed record CredentialEncryptionSettings(string? MasterKey);
