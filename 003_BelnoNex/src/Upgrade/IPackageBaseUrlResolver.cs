namespace BelnoNex.Upgrade;

/// <summary>Resolves the base URL of the runtime package.</summary>
internal interface IPackageBaseUrlResolver
{
	/// <summary>Resolves the package base URL.</summary>
	/// <param name="ct">Cancellation token.</param>
	Task<Uri> ResolveAsync(CancellationToken ct);
}
