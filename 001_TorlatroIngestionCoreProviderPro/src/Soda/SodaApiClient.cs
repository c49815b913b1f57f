/*
 * Reads the Soda Cloud REST API with Basic authentication. GetAsync sends one GET, paces it first
 * and retries transport errors, 429 and 5xx answers. GetPagedAsync loops over pages through
 * GetAsync until the listing ends. Requests are grouped into families by replacing ID path
 * segments with {id}, and the family keys the pacing table, the last-call times, the success
 * counts and the error messages. Waiting and the clock go through the injectable Delay and UtcNow.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

// Requests are paced per endpoint family by a minimum gap derived from the per-minute
// limits below; 429 and 5xx answers are retried.
internal sealed class SodaApiClient
{
    // Retries are bounded, and a single recommended wait is capped so a misbehaving
    // server cannot stall a scan for hours.
    public const int MaxRetries = 6;
    /// <summary>
    /// This cap applies only to a 429's Retry-After value; 5xx waits come from Backoff, which has
    /// its own 60 s cap.
    /// </summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Matches a slash, eight lowercase hex digits, a hyphen and 27 or more hex digits or hyphens;
    /// the pattern is case-sensitive, so uppercase hex is left as it is.
    /// </summary>
    private static readonly Regex IdSegment = new(@"/[0-9a-f]{8}-[0-9a-f-]{27,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys are families as produced by Family, and an unlisted family is paced at 60 per minute.
    /// With PaceFactor 1.1, datasets get 60 / 30 * 1.1 = 2.2 s between calls and columns 0.066 s.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> LimitPerMinute = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["/api/v1/datasets"] = 30,
        ["/api/v1/datasources"] = 60,
        ["/api/v1/contracts"] = 60,
        ["/api/v1/checks"] = 60,
        ["/api/v1/checks/{id}/results"] = 60,
        ["/api/v1/datasets/{id}/profiling"] = 1000,
        ["/api/v1/datasets/{id}/columns"] = 1000,
        ["/api/v1/test-login"] = 60
    };

    private readonly HttpClient _http;
    private readonly ILogger _logger;
    private readonly AuthenticationHeaderValue _auth;
    /// <summary>
    /// Set in Pace after any wait and just before the send, so the gap is measured between send
    /// starts, not between completions.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastCall = new(StringComparer.Ordinal);

    /// <summary>
    /// Both pacing and retry waits go through this, so tests can replace real waiting.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    internal Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;

    // Factor applied to the declared gap between requests of one family; zero or less
    // turns pacing off.
    internal double PaceFactor { get; init; } = 1.1;

    // Successful GET count per family.
    public Dictionary<string, int> Calls { get; } = new(StringComparer.Ordinal);
    public Dictionary<int, int> Retries { get; } = new();

    public SodaApiClient(HttpClient http, string baseUrl, string apiKeyId, string apiKeySecret, ILogger logger)
    {
        _http = http;
        _logger = logger;
        // Every path begins with a slash and is appended directly, so a trailing slash here would
        // double it.
        BaseUrl = baseUrl.TrimEnd('/');
        // The credential is built once, as base64 of id:secret in UTF-8, and reused on every
        // request.
        _auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(apiKeyId + ":" + apiKeySecret)));
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Example: /api/v1/datasets/ followed by a lowercase GUID and /columns becomes
    /// /api/v1/datasets/{id}/columns, which is a key in LimitPerMinute.
    /// </summary>
    public static string Family(string path) => IdSegment.Replace(path, "/{id}");

    // A 404 throws SodaNotFoundException; callers that expect it catch it.
    public async Task<JToken?> GetAsync(string path, IReadOnlyList<KeyValuePair<string, string>>? query, CancellationToken ct)
    {
        var family = Family(path);
        // The loop ends only by return or throw, and attempt counts from zero. With MaxRetries 6
        // there are at most seven sends.
        for (var attempt = 0; ; attempt++)
        {
            // Pacing runs before every attempt, retries included, so a retry also waits out the
            // family gap on top of its own delay.
            await Pace(family, ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path + QueryString(query));
            request.Headers.Authorization = _auth;
            request.Headers.Accept.ParseAdd("application/json");

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (attempt < MaxRetries)
            {
                _logger.LogWarning("Soda Cloud {Family}: {Error}, retrying", family, ex.Message);
                await Delay(Backoff(attempt), ct).ConfigureAwait(false);
                continue;
            }

            if ((int)response.StatusCode == 429 || (int)response.StatusCode >= 500)
            {
                // A request that used up its retries fails the scan instead of leaving a partial one.
                if (attempt >= MaxRetries)
                {
                    throw new SodaScanException($"Soda Cloud {family}: still {(int)response.StatusCode} after {MaxRetries} retries, the scan stops instead of writing a partial snapshot");
                }
                // Only a 429 consults Retry-After. A 5xx, or a 429 without a usable header, gets
                // null and falls back to Backoff; the comparison below is false for null.
                var wait = (int)response.StatusCode == 429 ? RetryAfter(response) : null;
                if (wait > MaxRetryAfter)
                {
                    wait = MaxRetryAfter;
                }
                _logger.LogWarning("Soda Cloud {Family}: {Code}, retrying in {Wait}s", family, (int)response.StatusCode, wait?.TotalSeconds ?? Backoff(attempt).TotalSeconds);
                await Delay(wait ?? Backoff(attempt), ct).ConfigureAwait(false);
                continue;
            }
            // This check comes after the retry branch, so a 404 is never retried.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new SodaNotFoundException(family);
            }
            // The body is read before the status check so that a failing answer's text can go into
            // SodaHttpException. Other 4xx and any 3xx that reach here end up there.
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new SodaHttpException((int)response.StatusCode, family, raw);
            }
            // Only successes are counted; retried and failed attempts are not.
            Calls[family] = Calls.GetValueOrDefault(family) + 1;
            // A null result is treated by GetPagedAsync as an answer that is not a page.
            return JsonConvert.DeserializeObject<JToken>(raw);
        }
    }

    // Shape of every paged answer: {"content": [...], "last": bool, ...}. A bare array is also accepted.
    public async Task<List<JObject>> GetPagedAsync(string path, IReadOnlyList<KeyValuePair<string, string>>? query, int size, Func<JObject, bool>? stop, CancellationToken ct)
    {
        var all = new List<JObject>();
        // The 100000-page cap guards against a server that never signals the end. Reaching it
        // throws instead of returning what was read.
        for (var page = 0; page < 100000; page++)
        {
            // The caller's query is copied for each page, with the zero-based page and the size
            // appended, so the caller's list is never modified.
            var pageQuery = new List<KeyValuePair<string, string>>(query ?? Array.Empty<KeyValuePair<string, string>>())
            {
                new("page", page.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new("size", size.ToString(System.Globalization.CultureInfo.InvariantCulture))
            };
            // Each page goes through GetAsync, so it is paced, retried and counted like any other
            // call.
            var root = await GetAsync(path, pageQuery, ct);
            // Anything that is not a page stops the scan, so a partial listing is never
            // taken for a complete one.
            JArray content;
            if (root is JObject envelope && envelope["content"] is JArray c)
            {
                content = c;
            }
            else if (root is JArray array)
            {
                content = array;
            }
            else
            {
                throw new SodaScanException($"GET {Family(path)} page {page}: the answer is not a page ({root?.Type.ToString() ?? "empty body"}); the scan stops instead of writing a partial snapshot");
            }

            // Elements of content that are not objects are skipped. stop is tested before adding,
            // so the matching item is left out and no further pages are requested.
            foreach (var item in content.OfType<JObject>())
            {
                if (stop is not null && stop(item))
                {
                    return all;
                }
                all.Add(item);
            }
            // A bare array is treated as a single unpaged answer. An envelope ends on last being
            // true or on an empty page.
            if (root is not JObject env || env.Value<bool?>("last") == true || content.Count == 0)
            {
                return all;
            }
            // The end of the listing is decided by totalPages and last.
            var totalPages = env["totalPages"]?.Type == JTokenType.Integer ? env.Value<long>("totalPages") : 1;
            if (page >= totalPages - 1)
            {
                return all;
            }
        }
        throw new SodaScanException($"GET {Family(path)}: more than 100000 pages, paging stopped");
    }

    private async Task Pace(string family, CancellationToken ct)
    {
        if (PaceFactor <= 0)
        {
            return;
        }
        // The first call of a family has no entry in _lastCall and is never delayed.
        var interval = TimeSpan.FromSeconds(60.0 / LimitPerMinute.GetValueOrDefault(family, 60) * PaceFactor);
        if (_lastCall.TryGetValue(family, out var last))
        {
            // Example: previous call at t, interval 2.2 s, now t + 1.5 s gives a wait of 0.7 s.
            var wait = last + interval - UtcNow();
            if (wait > TimeSpan.Zero)
            {
                await Delay(wait, ct);
            }
        }
        _lastCall[family] = UtcNow();
    }

    /// <summary>
    /// Waits 5, 10, 20 and 40 s for attempts 0 to 3, then stays at 60 s from attempt 4 on.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, attempt)));

    /// <summary>
    /// A delta is used as given, and a date becomes the time left from UtcNow. Both are floored at
    /// zero, so a past date retries at once; no header gives null.
    /// </summary>
    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        if (retry is null)
        {
            return null;
        }
        if (retry.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }
        if (retry.Date is { } date)
        {
            var untilDate = date - UtcNow();
            return untilDate < TimeSpan.Zero ? TimeSpan.Zero : untilDate;
        }
        return null;
    }

    private static string QueryString(IReadOnlyList<KeyValuePair<string, string>>? query)
    {
        if (query is null || query.Count == 0)
        {
            return "";
        }
        // Keys and values are percent-escaped and kept in list order, so page and size come last.
        return "?" + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
    }
}
