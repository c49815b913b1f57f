/*
 * Exception whose message defaults to "Bad request" when null or omitted.
 */
namespace Torlatro.Ingestion.Shared.Exceptions;

public sealed class BadRequestException(string? message = null, Dictionary<string, string>? parameters = null) : ExceptionBase(message ?? "Bad request", parameters)
{
}
