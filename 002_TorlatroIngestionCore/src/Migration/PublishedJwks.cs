using System.Collections.Frozen;
using System.Text.Json;
using Torlatro.Ingestion.Core.Authentication;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Migration;

/// <summary>This instance's signing keys plus — more importantly during a migration — the target's keys, so the deployment publishes one key set.</summary>
public sealed class PublishedJwks : IPublishedJwks
{
    /// <summary>How long the target's keys, or an empty result after a failed read, are cached before the target is asked again.</summary>
    internal static readonly TimeSpan CachePeriod = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Bounds both sending the request and reading the body, so a slow target delays only the first
    /// caller per cache period, not every key-set request.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(5);

    private readonly ISigningKeyService _signingKeyService;
    private readonly IMigrationForwardingClient _forwardingClient;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<PublishedJwks> _logger;

    public PublishedJwks(ISigningKeyService signingKeyService, IMigrationForwardingClient forwardingClient,
        IMemoryCache memoryCache, ILogger<PublishedJwks> logger)
    {
        _signingKeyService = signingKeyService;
        _forwardingClient = forwardingClient;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public const string Path = "/.well-known/jwks.json";

    /// <summary>Distinct per target address: repointing the target yields a fresh key and so a fresh fetch instead of the previous target's keys for the rest of the interval.</summary>
    public static string CacheKeyFor(Uri targetUri) => $"migration:target-jwks:{targetUri}";

    public async Task<IReadOnlyList<PublicJwkVm>> Get()
    {
        var own = await _signingKeyService.GetPublicJwks();
        // With forwarding off or no usable target, only this instance's keys are served and the
        // cache is never touched.
        if (!_forwardingClient.IsEnabled || !_forwardingClient.HasUsableTarget) return own;

        var targetUri = _forwardingClient.BuildTargetUri(Path, string.Empty);
        var fromTarget = await _memoryCache.GetOrCreateAsync(CacheKeyFor(targetUri), entry =>
        {
            // An empty result from a failed fetch is cached for the same period, so an unreachable
            // target is retried at most once every five minutes.
            entry.AbsoluteExpirationRelativeToNow = CachePeriod;

            return Fetch(targetUri);
        })!;

        // Both lists, deduplicated by kid, with our own keys first. An unreadable target yields its empty list and this degrades to our own set.

        var seen = own.Select(x => x.Kid).ToHashSet(StringComparer.Ordinal);
        // Own keys come first, and a target key whose kid we already publish is dropped, so a kid
        // collision always resolves to our key.
        return own.Concat(fromTarget!.Where(x => seen.Add(x.Kid))).ToList();
    }

    private async Task<IReadOnlyList<PublicJwkVm>> Fetch(Uri targetUri)
    {
        // Degrading to our own keys rather than failing keeps the key set served while the target is unreachable.

        try
        {
            using var timeout = new CancellationTokenSource(FetchTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, targetUri);
            using var response = await _forwardingClient.Send(request, timeout.Token);

            // A non-success status throws into the catch below and is treated like an unreachable
            // target.
            response.EnsureSuccessStatusCode();

            return Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e,
                "Could not read the migration target's signing keys from {TargetUri}; publishing only this instance's keys until the next attempt in {CachePeriod}.",
                targetUri,
                CachePeriod);

            return [];
        }
    }

    /// <summary>Tolerant of key shapes this API does not sign with: the set is this instance's <i>inbound</i> validation list, and a symmetric or differently-curved key on the far side has nothing to offer here.</summary>
    internal static IReadOnlyList<PublicJwkVm> Parse(string body)
    {
        using var document = JsonDocument.Parse(body);

        // A malformed root throws, so the whole fetch degrades to an empty list, unlike a
        // malformed single key, which is just skipped.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("keys", out var keys)
            || keys.ValueKind != JsonValueKind.Array)
            throw new JsonException("The target's JWKS has no 'keys' array.");

        var result = new List<PublicJwkVm>();

        foreach (var key in keys.EnumerateArray())
        {
            // Every member must match exactly and be non-blank; one missing or differently typed
            // field skips that key alone.
            if (key.ValueKind != JsonValueKind.Object
                || Member(key, "kty") != "EC"
                || Member(key, "crv") != "P-256"
                || Member(key, "alg") != "ES256"
                || Member(key, "use") != "sig"
                || Member(key, "x") is not { } x
                || Member(key, "y") is not { } y
                || Member(key, "kid") is not { } kid)
                continue;

            // Rebuilt from the checked fields rather than copied, so extra members from the target
            // never reach the published set.
            result.Add(new PublicJwkVm("EC", "P-256", x, y, kid, "sig", "ES256"));
        }

        return result;
    }

    /// <summary>
    /// Returns null for absent, non-string or whitespace-only members, so all three fail the checks
    /// in Parse the same way.
    /// </summary>
    private static string? Member(JsonElement key, string name) =>
        key.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}
