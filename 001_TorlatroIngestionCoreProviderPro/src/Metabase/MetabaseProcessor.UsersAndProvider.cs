/*
 * Reads Metabase REST API data and sets up the authenticated HTTP client that the reads use.
 * MetabaseProvider turns the configured hostname into an api/ base address and checks it with
 * SsrfGuard. It then authenticates, either with an API key header or by logging in for a session,
 * and passes the client to MetabaseProcessor.Process, which writes its output under
 * workingFolder/out. The processor members here map API JSON into MetabaseDatabase and
 * MetabaseUser objects, whose ids are prefixed with an entity short name. They also log a summary
 * of the SQL capture counts. SetConnection must run before any request, because it sets the
 * client's BaseAddress and auth header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Takes a database entry from a listing and requests its full metadata by id. Returns null
    /// when the response is empty or carries no id. For id 3 the UniqueId becomes the Database
    /// short name followed by "|3".
    /// </summary>
    public async Task<MetabaseDatabase?> GetMetabaseDataBaseObject(JObject baseDb)
    {
        var completeDb = await SendGetRequest<JObject>(_client, $"database/{baseDb.Value<string>("id")}/metadata");
        if (completeDb is null)
        {
            return null;
        }

        var uniqueId = completeDb["id"]?.ToString();
        if (string.IsNullOrEmpty(uniqueId))
        {
            return null;
        }

        // The "as JObject" casts give null when these nested objects are absent, and the ?. chains
        // below then leave the related fields null instead of throwing.
        var dbmsVersion = completeDb["dbms_version"] as JObject;
        var dbDetails = completeDb["details"] as JObject;

        var db = new MetabaseDatabase
        {
            UniqueId = string.Concat(MetabaseEntityKey.Database.ShortName, "|", uniqueId)
        };

        db.Name = GetName(completeDb["name"]?.ToString());
        db.Description = completeDb["description"]?.ToString();
        db.Engine = completeDb["engine"]?.ToString();
        // is_sample, uploads_enabled and ssl fall back to false when missing; the other flags stay
        // null.
        db.IsSample = completeDb.Value<bool?>("is_sample") ?? false;
        db.IsFullSync = completeDb.Value<bool?>("is_full_sync");
        db.Timezone = completeDb["timezone"]?.ToString();
        db.AutoRunQueries = completeDb.Value<bool?>("auto_run_queries");
        db.UploadsEnabled = completeDb.Value<bool?>("uploads_enabled") ?? false;
        db.CreatorId = completeDb.Value<int?>("creator_id");
        db.CreatedAt = completeDb.Value<DateTime?>("created_at");
        db.UpdatedAt = completeDb.Value<DateTime?>("updated_at");
        db.InitialSyncStatus = completeDb["initial_sync_status"]?.ToString();
        db.MetadataSyncSchedule = completeDb["metadata_sync_schedule"]?.ToString();
        db.CacheFieldValuesSchedule = completeDb["cache_field_values_schedule"]?.ToString();
        db.DbmsFlavor = dbmsVersion?["flavor"]?.ToString();
        db.DbmsVersion = dbmsVersion?["version"]?.ToString();
        db.Host = dbDetails?["host"]?.ToString();
        db.Port = dbDetails?["port"]?.Value<int?>();
        db.DbName = dbDetails?["dbname"]?.ToString();
        db.SslEnabled = dbDetails?["ssl"]?.Value<bool?>() ?? false;
        db.Caveats = completeDb["caveats"]?.ToString();
        db.PointsOfInterest = completeDb["points_of_interest"]?.ToString();

        db.Url = GetMetabaseObjectUrl("browse/databases", uniqueId);

        // Tables are read from the same metadata response and get the prefixed database id.
        var tables = ProcessTables(completeDb, db.UniqueId);
        db.Tables = tables;

        // The id is only recorded once the database has been fully built, so the early null
        // returns leave ProcessedDatabases unchanged.
        ProcessedDatabases.Add(db.UniqueId);
        return db;
    }

    /// <summary>
    /// Uses one request to the user endpoint and reads its data array. Returns an empty list when
    /// the response or its data is missing.
    /// </summary>
    public async Task<List<MetabaseUser>> GetUsers()
    {
        var users = new List<MetabaseUser>();
        var res = await SendGetRequest<JObject>(_client, "user");

        var data = res?["data"];

        if (data is null)
        {
            return users;
        }

        foreach (var item in data)
        {
            var id = item["id"]?.ToString();
            var commonName = item["common_name"]?.ToString();
            // Falls back to first and last name joined by a space and trimmed. For example, first
            // "Ann" with no last name gives "Ann", and both missing gives an empty string.
            if (string.IsNullOrWhiteSpace(commonName))
            {
                var firstName = item["first_name"]?.ToString() ?? "";
                var lastName = item["last_name"]?.ToString() ?? "";
                commonName = $"{firstName} {lastName}".Trim();
            }

            users.Add(new MetabaseUser
            {
                UniqueId = string.Concat(MetabaseEntityKey.User.ShortName, "|", id),

                Name = commonName,
                Email = item["email"]?.ToString(),
                FirstName = item["first_name"]?.ToString(),
                LastName = item["last_name"]?.ToString(),
                IsSuperuser = item["is_superuser"]?.Value<bool>() ?? false,
                IsQbnewb = item["is_qbnewb"]?.Value<bool>(),
                TenantId = item["tenant_id"]?.Value<int?>(),
                DateJoined = item["date_joined"]?.Value<DateTime?>(),
                LastLogin = item["last_login"]?.Value<DateTime?>(),
                UpdatedAt = item["updated_at"]?.Value<DateTime?>(),
                Locale = item["locale"]?.ToString(),
                IsActive = item["is_active"]?.Value<bool>(),
                HasInvitedSecondUser = item["has_invited_second_user"]?.Value<bool>() ?? false,
                HasQuestionAndDashboard = item["has_question_and_dashboard"]?.Value<bool>() ?? false,
            });
        }
        return users;
    }

    /// <summary>
    /// Writes the same summary to both the application logger and the ingestion log. It logs at
    /// information level when nothing failed, and as a warning otherwise.
    /// </summary>
    private async Task LogSqlCaptureSummary(int cardCount, int nativeCount, int compiledCount, int failedCount, int skippedCount)
    {
        var summary = $"Metabase SQL capture: cards={cardCount} native={nativeCount} compiled={compiledCount} " +
                      $"compileFailed={failedCount} skipped={skippedCount}";

        if (failedCount == 0)
        {
            _logger.LogInformation(summary);
            await IngestionLogInfo(summary);
            return;
        }

        // For example, with a cap of 20 and 25 failures, the summary adds that the remaining 5
        // appear only in the application log.
        if (failedCount > MaxCompileFailuresMirroredToIngestionLog)
        {
            summary += $" — the first {MaxCompileFailuresMirroredToIngestionLog} failures are listed above, " +
                       $"the remaining {failedCount - MaxCompileFailuresMirroredToIngestionLog} only in the application log";
        }

        _logger.LogWarning(summary);
        await IngestionLogWarning(summary);
    }
}

public class MetabaseProvider(
    ILoggerFactory loggerFactory,
    IHttpClientFactory httpClientFactory,
    MetabaseConnectionOptions connectionOptions,
    MetabaseSettings providerSettings,
    IIngestionLogger? ingestionLogger = null,
    SensitiveLoggingOptions? sensitiveLogging = null) : IJsonLiteProvider
{
    /// <summary>
    /// HttpClientKey names the client that SetConnection requests from IHttpClientFactory.
    /// </summary>
    public const string Key = "core_metabase";
    public const string HttpClientKey = "metabase_client";
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly MetabaseConnectionOptions _connectionOptions = connectionOptions;
    private readonly MetabaseSettings _providerSettings = providerSettings;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    /// <summary>
    /// Falls back to EmptyIngestionLogger when none is supplied, so the field is never null.
    /// </summary>
    private readonly IIngestionLogger _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
    private readonly SensitiveLoggingOptions? _sensitiveLogging = sensitiveLogging;
    /// <summary>
    /// Both fields are assigned by SetConnection, which requests a new client on each call.
    /// </summary>
    private HttpClient? _client;
    private string? _url;

    private async Task SetConnection(CancellationToken ct = default)
    {
        _client = _httpClientFactory.CreateClient(HttpClientKey) ?? throw new NullReferenceException("Could not establish connection to Metabase API.");

        _url = _connectionOptions.Hostname;

        // Appends the API segment: "host" and "host/" both become "host/api/", while a value
        // ending in "/api/" is left as it is.
        if (!_url.EndsWith("/api/"))
        {
            if (_url.EndsWith("/"))
            {
                _url += "api/";
            }
            else
            {
                _url += "/api/";
            }
        }

        // Validation happens before BaseAddress is set and before any request, including the
        // session login below.
        await SsrfGuard.ValidateAsync(_url, ct);

        _client.BaseAddress = new Uri(_url);

        // An API key takes precedence; username and password are used only when no key is
        // configured.
        if (!string.IsNullOrEmpty(_connectionOptions.ApiKey))
        {
            _client.DefaultRequestHeaders.Add("X-Api-Key", _connectionOptions.ApiKey);
        }
        else
        {
            // Posts the credentials as JSON to session. EnsureSuccessStatusCode throws on a
            // non-success reply, and the returned id becomes the X-Metabase-Session header for
            // later requests.
            var body = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { username = _connectionOptions.Username, password = _connectionOptions.Password }), System.Text.Encoding.UTF8, "application/json");
            var res = await _client.PostAsync("session", body, ct);

            res.EnsureSuccessStatusCode();
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var id = doc.RootElement.GetProperty("id").GetString();
            _client.DefaultRequestHeaders.Add("X-Metabase-Session", id);
        }
    }

    /// <summary>
    /// SetConnection runs outside the try, so its exceptions reach the caller as they are. Anything
    /// failing inside the try, including a non-success status from user/current, is rethrown as a
    /// new Exception that carries only the message text.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        await SetConnection(ct);

        try
        {
            if (_client is null)
            {
                throw new NullReferenceException("Client is null, something in creation went wrong.");
            }

            using var response = await _client.GetAsync("user/current", ct);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is logged at debug level before the status exception is thrown.
                await response.LogErrorBodyAtDebugAsync("Metabase", _loggerFactory.CreateLogger<MetabaseProvider>(), _sensitiveLogging, ct);
                throw new Exception($"Metabase API returned status {(int)(response.StatusCode)} - {response.ReasonPhrase}.");
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Cannot open connection to Metabase API: " + ex.Message);
        }
    }

    /// <summary>
    /// Creates workingFolder/out, connects, and returns the message type and file path pairs that
    /// the processor produces.
    /// </summary>
    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        var logger = _loggerFactory.CreateLogger<MetabaseProcessor>();

        // Called without a cancellation token, so connecting here cannot be cancelled.
        await SetConnection();

        var processor = new MetabaseProcessor(logger, outPath, _ingestionLogger, _sensitiveLogging);
        return await processor.Process(_client, _providerSettings);
    }

    public int BatchSize => 0;
}
