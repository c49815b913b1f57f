using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// Connection options for the SAP Business One DMW add-on.
///
/// Auth is one secret only - the Visehub cloud <see cref="ApiKey"/>, exchanged at the token endpoint
/// for a short-lived access token.
/// </summary>
public sealed class VisehubConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    /// <summary>
    /// Used when Site is blank or only whitespace.
    /// </summary>
    public const string DefaultSite = "main";

    /// <summary>The DMW server root.</summary>
    public required string Host { get; init; }

    /// <summary>
    /// Site path segment(s) between the host and <c>/api/</c>. Normalised by <see cref="EffectiveSite"/>.
    /// </summary>
    public string Site { get; init; }

    /// <summary>The DMW client id to import; optional.</summary>
    public string? ReportClientId { get; init; }

    /// <summary>
    /// The Visehub cloud API key, sent as <c>refresh_token</c> to the token endpoint.
    /// </summary>
    [SensitiveInfo]
    public required string ApiKey { get; init; }

    public int? MinSapObjects { get; set; }

    public int? TimeoutSec { get; set; }

    public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

    /// <summary>Backend-site id (<see cref="Site"/>; <c>main</c> when blank), without surrounding slashes.</summary>
    public string EffectiveSite
        => (string.IsNullOrWhiteSpace(Site) ? DefaultSite : Site.Trim()).Trim('/');

    /// <summary>
    /// Client filter: a numeric id, or <c>null</c> for none. A non-numeric value raises a
    /// <see cref="VisehubScanException"/>.
    /// </summary>
    public long? EffectiveReportClientId
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ReportClientId)) return null;
            var text = ReportClientId.Trim();
            // Digits are checked before parsing, so signs, spaces inside and non-ASCII digits are
            // all rejected; an overflowing number also fails TryParse and throws.
            if (text.All(char.IsAsciiDigit)
                && long.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var id))
            {
                return id;
            }
            throw new VisehubScanException(
                "ReportClientId must be a numeric DMW client id, got '" + ReportClientId
                + "'. Leave it empty to use the only client.");
        }
    }

    public TimeSpan EffectiveTimeout
        => TimeSpan.FromSeconds(TimeoutSec is { } t && t > 0 ? t : 60);
}
