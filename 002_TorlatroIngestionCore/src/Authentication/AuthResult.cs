/*
 * Outcome of an authentication attempt: a token, or a failure reason in Message.
 */
namespace Torlatro.Ingestion.Core.Authentication;

public sealed class AuthResult
{
    public string Token { get; init; }
    public bool Success { get; init; }
    public string Message { get; init; }
}
