using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>
/// Connection options of a Milvus scan: the deployment URL, the credentials, an optional CA certificate and a per-call timeout.
/// </summary>
public sealed class MilvusConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    /// <summary>
    /// Message for an unusable <c>caCertificate</c> value, naming the setting and the two accepted encodings.
    /// </summary>
    internal const string CaCertificateUnusable =
        "Milvus caCertificate is not usable: give inline PEM text, or the path of a readable PEM or DER file that holds at least one certificate.";

    /// <summary>
    /// The deployment address, e.g. <c>http://milvus.example.com:19530</c>.
    /// </summary>
    public string Url { get; set; }

    /// <summary>The user name; together with <see cref="Password" /> it forms the <c>user:password</c> token.</summary>
    public string Username { get; set; }

    /// <summary>The password that goes with <see cref="Username" />.</summary>
    [SensitiveInfo]
    public string Password { get; init; }

    /// <summary>
    /// May already carry <c>user:password</c> or be an API key; when set it takes precedence over the user name and password.
    /// </summary>
    [SensitiveInfo]
    public string Token { get; init; }

    /// <summary>Inline PEM text, or the path of a DER or PEM certificate file; the one thing that makes <c>https://</c> usable over a private CA.</summary>
    public string CaCertificate { get; set; }

    /// <summary>
    /// Per-call timeout in seconds; 60 when unset or not positive.
    /// </summary>
    public int? TimeoutSec { get; set; }

    /// <summary>Optional settings forwarded by the external-service wrapper.</summary>
    public IReadOnlyDictionary<string, object> OptionalSettings { get; set; }

    /// <summary>Throws distinctly for each way the URL is unusable, and returns it normalized for composing request paths.</summary>
    [JsonIgnore]
    public string EffectiveUrl
    {
        get
        {
            // Checked first, so a blank url gets its own message rather than the generic
            // invalid-URL one.
            if (string.IsNullOrWhiteSpace(Url)) throw new MilvusScanException("Milvus url is required, e.g. http://milvus.example.com:19530 or a Zilliz Cloud cluster endpoint.");

            var normalized = ConfiguredUrl.WithHttpsDefault(Url);
            // A URL that parses but has no host is rejected as well.
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var u) || u.Host.Length == 0)
                throw new MilvusScanException("Milvus url is not a valid http(s) URL.");
            // Rejected because the base URL is repeated in connection error messages, and
            // credentials there would leak into them.
            if (u.UserInfo.Length > 0)
                throw new MilvusScanException("Milvus url must not contain credentials; put them in username/password or token.");
            // Request paths are appended to this URL as text, so a query or fragment would end up
            // in front of every path.
            if (u.Query.Length > 0 || u.Fragment.Length > 0)
                throw new MilvusScanException("Milvus url must not contain a query string or fragment.");
            return normalized;
        }
    }

    /// <summary>
    /// The bearer token of the requests: the token when set, else <c>user:password</c>, or null when the options carry no
    /// credential.
    /// </summary>
    [JsonIgnore]
    public string EffectiveBearerToken => string.IsNullOrWhiteSpace(Token)
        ? string.IsNullOrWhiteSpace(Username) ? null : Username + ":" + Password
        : Token;

    /// <summary>
    /// The user the scan runs as: the user name when set, else the part of a <c>user:password</c> token before the first colon.
    /// </summary>
    [JsonIgnore]
    public string EffectiveUser => !string.IsNullOrWhiteSpace(Username)
        ? Username
        : string.IsNullOrWhiteSpace(Token) || !Token.Contains(':')
            ? null
            : Token.Split(':', 2)[0];

    /// <summary>The client deadline, so a slow server cannot stall the scan.</summary>
    [JsonIgnore] public TimeSpan EffectiveTimeout => TimeSpan.FromSeconds(TimeoutSec is > 0 ? TimeoutSec.Value : 60);

    /// <summary>
    /// The <c>caCertificate</c> material as <c>X509Certificate2Collection</c>. A value is inline <c>-----BEGIN</c> text or
    /// the path of a certificate file whose content may be DER binary or PEM text.
    /// </summary>
    /// <remarks>
    /// null when the setting is unset. An unreadable or malformed value becomes a <see cref="MilvusScanException" />, whether it is
    /// a path or PEM text.
    /// </remarks>
    public System.Security.Cryptography.X509Certificates.X509Certificate2Collection LoadCaCertificates()
    {
        // Unset or whitespace means no custom CA, and the result is null rather than an empty
        // collection.
        if (string.IsNullOrWhiteSpace(CaCertificate)) return null;

        var value = CaCertificate.Trim();
        var certificates = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
        try
        {
            // Inline text is recognised only by a leading -----BEGIN after trimming; any other
            // value is treated as a file path.
            if (value.StartsWith("-----BEGIN", StringComparison.Ordinal))
            {
                certificates.ImportFromPem(value.AsSpan());
            }
            else
            {
                // The file holds PEM text or DER binary; a malformed one takes the throw below.
                var bytes = File.ReadAllBytes(value);
                // The ASCII decoding is used only to look for a PEM marker; DER bytes go to the
                // loader unchanged.
                var text = System.Text.Encoding.ASCII.GetString(bytes);
                if (text.Contains("-----BEGIN", StringComparison.Ordinal))
                    certificates.ImportFromPem(text.AsSpan());
                else
                    certificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(bytes));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Say which setting is wrong.
            throw new MilvusScanException(CaCertificateUnusable);
        }

        // An import that finds no certificate gets the same message as a read that failed.
        if (certificates.Count == 0) throw new MilvusScanException(CaCertificateUnusable);
        return certificates;
    }
}
