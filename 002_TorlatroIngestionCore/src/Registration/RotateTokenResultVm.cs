/*
 * Carries a newly rotated token together with the time it expires.
 */
namespace Torlatro.Ingestion.Core.Registration;

public sealed record RotateTokenResultVm(string Token, DateTime ExpiresAt);
