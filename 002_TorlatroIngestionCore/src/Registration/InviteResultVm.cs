/*
 * Carries the enrollment token issued for an invite and its expiry time.
 */
namespace Torlatro.Ingestion.Core.Registration;

public sealed record InviteResultVm(string  EnrollmentToken, DateTime ExpiresAt);
