namespace BelnoNex.Services;

/// <summary>
/// Connection settings for the ingestion cloud service.
/// </summary>
public sealed class IngestionCloudSettings
{
    /// <summary>
    /// Both values may be null when unconfigured.
    /// </summary>
    public string? UrlAddress { get; set; }

    public string? Token { get; set; }
}
