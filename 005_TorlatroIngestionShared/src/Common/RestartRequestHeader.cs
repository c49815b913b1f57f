namespace Torlatro.Ingestion.Shared.Common;
/// <summary>
/// HTTP response header that the platform sends when it initiated a
/// planned restart (deploy/update flow). Consumers read the header on terminal connection
/// failures to surface a "system is restarting" notice to the operator.
/// </summary>
public static class RestartRequestHeader
{
    /// <summary>Header name.</summary>
    public const string Name = "X-Torlatro-Restart-Requested";
    /// <summary>
    /// Format-string template carried in the header value. ISO-8601 UTC with
    /// millisecond precision; readers should parse with
    /// <c>DateTime.ParseExact</c> + <c>DateTimeStyles.AssumeUniversal |
    /// DateTimeStyles.AdjustToUniversal</c> rather than <c>DateTime.Parse</c>
    /// so a trailing <c>Z</c> is preserved as UTC.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fff'Z'";
}
