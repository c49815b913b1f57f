/*
 * Ingestion-specific exception exposing the standard constructors, which pass message and inner
 * exception to Exception.
 */
namespace Torlatro.Ingestion.Core.Provider;

public class IngestionException : Exception
{
    public IngestionException()
    {
    }

    public IngestionException(string message) : base(message)
    {
    }

    public IngestionException(string message, Exception inner) : base(message, inner)
    {
    }
}
