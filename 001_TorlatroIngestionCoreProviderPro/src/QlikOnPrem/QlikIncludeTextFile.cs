namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// One Include-file read: the text on success, or the error code Qlik Sense
/// returned on a refusal.
/// </summary>
/// <remarks>
/// Text is null and ErrorCode null when the read yielded nothing usable;
/// NotRead then holds the reason.
/// </remarks>
internal sealed record QlikIncludeTextFile(string? Text, int? ErrorCode, string? NotRead)
{
    /// <summary>
    /// Exactly one of Text, ErrorCode and NotRead is set by each factory.
    /// </summary>
    public static QlikIncludeTextFile Read(string text) => new(text, null, null);
    public static QlikIncludeTextFile Refused(int code) => new(null, code, null);
    public static QlikIncludeTextFile Unusable(string reason) => new(null, null, reason);
}
