/*
 * Base exception carrying string parameters; a null dictionary becomes an empty one, so Parameters
 * is never null.
 */
namespace Torlatro.Ingestion.Shared.Exceptions;

public abstract class ExceptionBase : Exception
{
    public Dictionary<string, string> Parameters { get; }

    protected ExceptionBase(string message, Dictionary<string, string>? parameters) : base(message) => Parameters = parameters ?? [];
}
