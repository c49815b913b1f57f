namespace BelnoNex.Upgrade;

/// <summary>
/// The package feed over HTTP. Under the base URL the cloud names, <c>&lt;package&gt;</c> is the zip
/// and <c>&lt;package&gt;.sha1</c> its SHA-1 in hex; the zip's response labels itself with the
/// <c>X-Checksum-Sha1</c> header.
/// </summary>
internal sealed class HttpPackageSource : IPackageSource
{
    internal const string Sha1Header = "X-Checksum-Sha1";

    private readonly HttpClient _httpClient;
    private readonly IPackageBaseUrlResolver _baseUrlResolver;

    public HttpPackageSource(HttpClient httpClient, IPackageBaseUrlResolver baseUrlResolver)
    {
        _httpClient = httpClient;
        _baseUrlResolver = baseUrlResolver;
    }

    public async Task<string?> GetRemoteSha1Async(string package, CancellationToken ct)
    {
        using var response = await _httpClient.GetAsync(await UriOf(package + ".sha1", ct), ct);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return NormalizeSha1((await response.Content.ReadAsStringAsync(ct)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
    }

    public async Task<string?> DownloadAsync(string package, string destinationPath, CancellationToken ct)
    {
        using var response = await _httpClient.GetAsync(await UriOf(package, ct), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new UpgradeException($"Downloading {package} failed ({(int)response.StatusCode}).");
        }

        await using (var target = File.Create(destinationPath))
        {
            await response.Content.CopyToAsync(target, ct);
        }

        return response.Headers.TryGetValues(Sha1Header, out var values) ? NormalizeSha1(values.FirstOrDefault()) : null;
    }

    private async Task<Uri> UriOf(string fileName, CancellationToken ct)
    {
        var baseUrl = await _baseUrlResolver.ResolveAsync(ct);
        return new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/" + Uri.EscapeDataString(fileName));
    }

    /// <summary>A 40-digit hex SHA-1 in lower case, or null for anything else.</summary>
    private static string? NormalizeSha1(string? value) =>
        value is { Length: 40 } && value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;
}
