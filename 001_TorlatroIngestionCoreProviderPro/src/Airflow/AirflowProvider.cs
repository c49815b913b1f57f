using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

/// <summary>
/// Orchestration provider for Apache Airflow (v1 + v2 REST API). Extracts
/// DAGs, tasks, datasets, and PythonOperator source code. Source code is
/// parsed via ANTLR4 Python3 grammar.
/// </summary>
public sealed class AirflowProvider : IJsonLiteProvider {
    public const string Key = "core_airflow";
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AirflowConnectionOptions _connectionOptions;
    private readonly AirflowSettings _settings;

    public AirflowProvider(
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        AirflowConnectionOptions connectionOptions,
        AirflowSettings settings) {
        _loggerFactory = loggerFactory;
        _httpClientFactory = httpClientFactory;
        _connectionOptions = connectionOptions;
        _settings = settings;
    }

    public async Task TestConnection(CancellationToken ct) {
        using var client = await CreateAuthenticatedClient(ct);
        var baseUrl = GetBaseUrl();

        // Test connection by hitting the version endpoint of each API version.
        foreach (var apiVersion in new[] { "v2", "v1" }) {
            // Versions are probed newest first, and the first success returns, so v1 is only tried
            // when v2 answers with a non-success status. A transport failure throws out of the
            // loop instead of falling through.
            using var response = await client.GetAsync($"{baseUrl}/api/{apiVersion}/version", ct);
            if (response.IsSuccessStatusCode) return;
        }

        // This is reached only when every probe returned a non-success status. Timeouts and
        // connection errors surface as their own exceptions before this point.
        throw new Exception(
            $"Cannot connect to Airflow API. Tried both v1 and v2 endpoints.");
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder) {
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        // The client is disposed when this method returns, so the processor must finish every
        // request inside Process.
        using var client = await CreateAuthenticatedClient(CancellationToken.None);

        var logger = _loggerFactory.CreateLogger<AirflowProcessor>();
        var processor = new AirflowProcessor(logger, _loggerFactory, outPath);
        return await processor.Process(client, _connectionOptions, _settings);
    }

    /// <summary>
    /// The caller owns and disposes the returned client. When no token and no full
    /// username/password pair is set, the client carries no Authorization header at all.
    /// </summary>
    private async Task<HttpClient> CreateAuthenticatedClient(CancellationToken ct) {
        // Reject loopback/private/link-local/CGNAT/cloud-metadata hosts before
        // any credentialed call (Bearer token, Basic auth, or JWT exchange) so
        // a tenant-supplied --hostname can't exfiltrate auth state to internal
        // infrastructure.
        await SsrfGuard.ValidateAsync(GetBaseUrl(), ct);

        // Validation runs on the same base URL that every later request uses, so it must stay
        // ahead of any call that sends credentials, including the JWT exchange below.
        var client = _httpClientFactory.CreateClient();
        // A TimeoutSec of zero or less falls back to the shared per-attempt default. A positive
        // value such as 30 gives a 30-second limit for each request.
        client.Timeout = _connectionOptions.TimeoutSec > 0
            ? TimeSpan.FromSeconds(_connectionOptions.TimeoutSec)
            : ProviderHttpTimeouts.PerAttempt;
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Token auth takes precedence
        if (!string.IsNullOrEmpty(_connectionOptions.ApiToken)) {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _connectionOptions.ApiToken);
            return client;
        }

        // Basic auth with optional JWT fallback (server may run JWT auth)
        if (!string.IsNullOrEmpty(_connectionOptions.Username) && !string.IsNullOrEmpty(_connectionOptions.Password)) {
            var baseUrl = GetBaseUrl();

            // Try to get JWT token first (works for both Basic and JWT servers)
            var jwtToken = await TryGetJwtToken(client, baseUrl, ct);
            if (jwtToken != null) {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", jwtToken);
            } else {
                // Fall back to Basic auth (server doesn't have JWT auth manager)
                var basicAuth = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes($"{_connectionOptions.Username}:{_connectionOptions.Password}"));
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", basicAuth);
            }
        }

        return client;
    }

    /// <summary>
    /// Attempt to get a JWT token from Airflow's /auth/token endpoint.
    /// Returns null if JWT auth is not available on the server.
    /// </summary>
    private async Task<string?> TryGetJwtToken(HttpClient client, string baseUrl, CancellationToken ct) {
        try {
            var body = new
            {
                username = _connectionOptions.Username,
                password = _connectionOptions.Password
            };
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await client.PostAsync($"{baseUrl}/auth/token", content, ct);
            if (!response.IsSuccessStatusCode) return null;

            var responseJson = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(responseJson);
            return doc.RootElement.GetProperty("access_token").GetString();
        } catch (Exception ex) when (
            ex is HttpRequestException
            or JsonException
            or KeyNotFoundException
            || ex is OperationCanceledException && !ct.IsCancellationRequested) {
            return null;
        }
    }

    private string GetBaseUrl() {
        var hostname = _connectionOptions.Hostname.TrimEnd('/');
        if (!hostname.StartsWith("http"))
            hostname = $"https://{hostname}";
        return hostname;
    }

    public int BatchSize => 0;
}
