/*
 * SodaScanException is the base type thrown when a scan must stop. SodaHttpException carries the
 * status and family of a failed GET, and SodaNotFoundException marks a 404, so catching the base
 * catches both.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

public class SodaScanException : Exception
{
    public SodaScanException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

public sealed class SodaHttpException : SodaScanException
{
    public SodaHttpException(int status, string family, string body)
        : base($"Soda Cloud API answered HTTP {status} on GET {family}: {Truncate(body, 300)}".TrimEnd())
    {
        Status = status;
        Family = family;
    }

    public int Status { get; }

    public string Family { get; }

    private static string Truncate(string? s, int max)
    {
        if (s is null)
        {
            return "";
        }
        return s.Length > max ? s[..max] : s;
    }
}

public sealed class SodaNotFoundException : SodaScanException
{
    public SodaNotFoundException(string family) : base("GET " + family + ": 404")
    {
    }
}
