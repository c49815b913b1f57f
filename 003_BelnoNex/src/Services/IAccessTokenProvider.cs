namespace BelnoNex.Services;

/// <summary>
/// Access token source shared by outbound clients.
/// </summary>
public interface IAccessTokenProvider
{
	/// <summary>Returns the current access token.</summary>
	string GetAccessTokenAsync();

	/// <summary>
	/// Returns the current access token, refreshing it first when needed.
	/// </summary>
	/// <param name="ct">The cancellation token.</param>
	Task<string> EnsureAccessTokenAsync(CancellationToken ct = default);

	/// <summary>Refreshes the access token.</summary>
	Task RefreshTokensAsync();
}
