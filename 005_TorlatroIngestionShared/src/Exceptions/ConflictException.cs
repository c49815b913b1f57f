/*
 * Exception whose message defaults to "Conflict" when null or omitted.
 */
namespace Torlatro.Ingestion.Shared.Exceptions;

public sealed class ConflictException(string? message = null, Dictionary<string, string>? parameters = null) : ExceptionBase(message ?? "Conflict", parameters)
{
}
