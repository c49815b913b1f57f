using System.Net.Http;

namespace BelnoNex.Auth;

/// <summary>
/// Per-request HttpRequestOptions keys consumed by the auth handling.
/// A typed factory lets the token stage rebuild the content on the 401 retry,
/// which keeps the request body retryable without buffering a large payload.
/// Requests without content need no key, so unsetting one is never a failure.
/// </summary>
public static class AuthenticatedRequestOptions
{
	/// <summary>Rebuilds the request content for the single retry that follows a refreshed token.</summary>
	public static readonly HttpRequestOptionsKey<Func<HttpContent>> ContentFactory =
		new("BelnoNex.ContentFactory");
}
