using BelnoNex.Services;

namespace BelnoNex.Upgrade;

/// <summary>Asks the ingestion cloud where the runtime packages are published.</summary>
internal sealed class CloudPackageBaseUrlResolver : IPackageBaseUrlResolver
{
	private readonly IIngestionCloudServiceClient _client;

	public CloudPackageBaseUrlResolver(IIngestionCloudServiceClient client)
	{
		_client = client;
	}

	public async Task<Uri> ResolveAsync(CancellationToken ct) =>
		new((await _client.GetPackageSource(ct)).BaseUrl);
}
