using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Configuration for connecting to Qlik Sense Enterprise on Premises repositories.
/// Inherits Database, Username, Password, Port from ConnectionOptionsBase.
/// </summary>
public sealed class QlikSenseOnPremConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// The server host to connect to (e.g., "qlik-server.example.com").
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Port for the QRS repository API. Default is 4242.
    /// </summary>
    public int QrsPort { get; init; } = 4242;

    /// <summary>
    /// Port for the Qlik Sense engine WebSocket (ws://host:port). Default is 4747,
    /// which QIX listens on by default.
    /// </summary>
    public int EnginePort { get; init; } = 4747;

    /// <summary>
    /// Authentication method. Default is Certificate (QRS API only).
    /// </summary>
    [JsonConverter(typeof(SmartEnumJsonConverter<QlikOnPremAuthMethod>))]
    public QlikOnPremAuthMethod AuthMethod { get; init; } = QlikOnPremAuthMethod.Certificate;

    // === Certificate Auth ===

    /// <summary>
    /// Client certificate for authentication.
    /// For PFX/P12 format, this is the file path to the certificate file.
    /// For PEM format, this is the PEM-encoded certificate content.
    /// </summary>
    [SensitiveInfo]
    public string? ClientCertificate { get; init; }

    /// <summary>
    /// Client certificate private key for PEM format authentication.
    /// Required when using PEM certificate format.
    /// For PEM format, this is the PEM-encoded private key content.
    /// </summary>
    [SensitiveInfo]
    public string? ClientKey { get; init; }

    /// <summary>
    /// Root CA certificate for remote server validation.
    /// For PFX/P12 format, this is the file path.
    /// For PEM format, this is the PEM-encoded certificate content.
    /// </summary>
    [SensitiveInfo]
    public string? RootCertificate { get; init; }

    /// <summary>
    /// Certificate format (PFX/P12 or PEM). Default is PEM.
    /// </summary>
    [JsonConverter(typeof(SmartEnumJsonConverter<QlikOnPremCertificateFormat>))]
    public QlikOnPremCertificateFormat CertificateFormat { get; init; } = QlikOnPremCertificateFormat.Pem;

    /// <summary>
    /// Password to decrypt the PFX/P12 client certificate (only used for P12 format).
    /// </summary>
    [SensitiveInfo]
    public string? CertificatePassword { get; init; }

    /// <summary>
    /// Directory name of the user for certificate authentication. Default is "INTERNAL".
    /// </summary>
    public string UserDirectory { get; init; } = "INTERNAL";

    /// <summary>
    /// User ID for certificate authentication. Default is "sa_repository".
    /// </summary>
    public string UserId { get; init; } = "sa_repository";

    // === Windows Auth ===

    /// <summary>
    /// Whether this connection uses Windows Integrated Authentication rather than certificate auth.
    /// </summary>
    public bool IsWindowsAuth => AuthMethod == QlikOnPremAuthMethod.Windows;

    // === TLS/SSL ===

    /// <summary>
    /// When true, skips server certificate validation entirely. Use only for dev/POC
    /// where the server's chain isn't operationally available — for prod, supply
    /// <see cref="RootCertificate"/> instead.
    /// </summary>
    public bool TrustServerCertificate { get; init; }

    /// <summary>
    /// Loads the client certificate (public part) based on the configured format.
    /// </summary>
    /// <remarks>
    /// The caller is responsible for disposing the returned certificate.
    /// For PEM format, the certificate is converted to PFX internally.
    /// </remarks>
    /// <returns>The loaded X509Certificate2.</returns>
    /// <exception cref="InvalidOperationException">If required fields are missing.</exception>
    public X509Certificate2 LoadClientCertificate()
    {
        // Required in both formats.
        if (string.IsNullOrEmpty(ClientCertificate))
            throw new InvalidOperationException("ClientCertificate is required.");

        if (CertificateFormat == QlikOnPremCertificateFormat.Pfx)
        {
            // PFX: ClientCertificate is a file path, and a missing password is passed as empty.
            return X509CertificateLoader.LoadPkcs12FromFile(
                ClientCertificate,
                CertificatePassword ?? string.Empty,
                X509KeyStorageFlags.DefaultKeySet);
        }

        // PEM: combine cert + key, export as an in-memory PFX
        if (string.IsNullOrEmpty(ClientKey))
            throw new InvalidOperationException("ClientKey is required for PEM certificate format.");

        // The PEM pair is exported to PKCS#12 and reloaded, so the returned certificate carries a
        // persisted key rather than the ephemeral one CreateFromPem gives, which Windows TLS
        // cannot use. The intermediate is disposed here.
        using var combined = LoadPemClientCertificate(ClientCertificate, ClientKey);
        var pfxBytes = combined.Export(X509ContentType.Pfx);
        return X509CertificateLoader.LoadPkcs12(pfxBytes, password: null, keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// Loads the Root CA certificate based on the configured format.
    /// </summary>
    public X509Certificate2 LoadRootCertificate()
    {
        if (string.IsNullOrEmpty(RootCertificate))
            throw new InvalidOperationException("RootCertificate is required.");

        // One format setting covers both the client and root certificates; for PFX the root is a
        // file path.
        if (CertificateFormat == QlikOnPremCertificateFormat.Pfx)
        {
            return X509CertificateLoader.LoadCertificateFromFile(RootCertificate);
        }

        // The value is either PEM text or a path to a PEM file, told apart by a leading
        // "-----BEGIN ".
        var certPem = IsPem(RootCertificate) ? RootCertificate : File.ReadAllText(RootCertificate);
        // Only the first PEM block is used, and Find throws when there is none.
        var pemBlock = System.Security.Cryptography.PemEncoding.Find(certPem.AsSpan());
        var certBytes = Convert.FromBase64String(certPem.AsSpan(pemBlock.Base64Data).ToString());
        return X509CertificateLoader.LoadCertificate(certBytes);
    }

    /// <summary>
    /// Builds a server-certificate validation callback from this Root Certificate.
    /// Returns null when no Root Certificate is configured and no trust override is set,
    /// so the caller falls back to the OS default validation.
    /// </summary>
    public RemoteCertificateValidationCallback? CreateServerCertificateValidationCallback()
    {
        // A configured root takes precedence, so TrustServerCertificate is ignored when one is
        // set.
        if (!string.IsNullOrEmpty(RootCertificate))
        {
            // Loaded once when the callback is built. A bad root fails here, not during a
            // handshake.
            var rootCert = LoadRootCertificate();
            return (_, serverCert, _, errors) =>
            {
                if (errors == SslPolicyErrors.None)
                    return true;

                // The custom root can repair only chain errors. A name mismatch or a missing
                // certificate is always rejected.
                if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ||
                    errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) ||
                    serverCert is null)
                    return false;

                using var chain = new X509Chain();
                // Only rootCert anchors the chain; the machine's trust store is not consulted.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(rootCert);
                // Revocation is not checked.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                using var cert = new X509Certificate2(serverCert);
                return chain.Build(cert);
            };
        }

        // Dev/POC escape hatch: skip chain validation when the operator
        // explicitly opts in. Prod should always supply RootCertificate.
        if (TrustServerCertificate)
            return (_, _, _, _) => true;

        // Null leaves the caller on the OS default validation.
        return null;
    }

    /// <summary>Loads a PEM-encoded client cert+key pair into a certificate with private key attached.</summary>
    private static X509Certificate2 LoadPemClientCertificate(string certSource, string keySource)
    {
        var certPem = IsPem(certSource) ? certSource : File.ReadAllText(certSource);
        var keyPem = IsPem(keySource) ? keySource : File.ReadAllText(keySource);

        // Rejected up front because CreateFromPem takes no password.
        if (keyPem.Contains("BEGIN ENCRYPTED PRIVATE KEY"))
            throw new InvalidOperationException("Encrypted PEM keys are not supported. Use PFX format with CertificatePassword instead.");

        return X509Certificate2.CreateFromPem(certPem.AsSpan(), keyPem.AsSpan());
    }

    private static bool IsPem(string value) => value.TrimStart().StartsWith("-----BEGIN ");
}
