using System.Net;
using System.Net.Http.Headers;
using BelnoNex.Services;
using Polly;
using Polly.Retry;

namespace BelnoNex.Auth;

/// <summary>
/// Outbound handler: attaches Bearer, refreshes once on 401 and retries exactly once.
/// The body is buffered once before the attempt (bounded by maxBufferedBodyBytes) so a refresh-and-retry
/// resends the same content; requests whose content length is unknown or above the cap are streamed through once:
/// on a 401 the response is disposed and the single retry runs only when a content factory is supplied.
/// </summary>
public sealed class TokenAuthHeaderHandler : DelegatingHandler
{
	/// <summary>
	/// Default body-buffering cap (10 MiB).
	/// </summary>
	public const long DefaultMaxBufferedBodyBytes = 10L * 1024 * 1024;

	private readonly IAccessTokenProvider _tokenProvider;
	private readonly long _maxBufferedBodyBytes;
	private readonly AsyncRetryPolicy<HttpResponseMessage> _policy;

	/// <summary>Initializes a new instance of <see cref="TokenAuthHeaderHandler"/>.</summary>
	/// <param name="tokenProvider">The token provider.</param>
	/// <param name="maxBufferedBodyBytes">
	/// Largest declared content length that is buffered; bodies above it (or with unknown length) take the
	/// single-pass streamed 401 path.
	/// </param>
	public TokenAuthHeaderHandler(IAccessTokenProvider tokenProvider, long maxBufferedBodyBytes = DefaultMaxBufferedBodyBytes)
	{
		_tokenProvider = tokenProvider;
		_maxBufferedBodyBytes = maxBufferedBodyBytes;
		// A 401 triggers one token refresh followed by exactly one retry; any other status is
		// returned as is.
		_policy = Policy.HandleResult<HttpResponseMessage>(r =>
			r.StatusCode == HttpStatusCode.Unauthorized).RetryAsync(1, (_, _) => _tokenProvider.RefreshTokensAsync());
	}

	/// <inheritdoc />
	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		// The token is checked before the buffering decision, so both send paths start with a
		// valid token.
		string token = await _tokenProvider.EnsureAccessTokenAsync(cancellationToken);

		if (!ShouldBuffer(request.Content))
		{
			return await SendStreamedOnce(request, token, cancellationToken);
		}

		// The body is read once here; every attempt gets a new ByteArrayContent built from these
		// bytes.
		byte[]? body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
		// Content headers are copied now because the original content may be disposed after the
		// first attempt.
		List<KeyValuePair<string, IEnumerable<string>>>? contentHeaders = request.Content?.Headers.ToList();
		return await _policy.ExecuteAsync(async ct =>
		{
			// Content is rebuilt from the buffered bytes per attempt, since the original instance
			// may already have been disposed by the transport.
			using var clone = CloneRequest(request, body, contentHeaders);
			// The token is read inside each attempt, so the retry carries the value set by the
			// refresh.
			clone.Headers.Authorization = Bearer(_tokenProvider.GetAccessTokenAsync());
			return await base.SendAsync(clone, ct);
		}, cancellationToken);
	}

	// Streamed send: the original content cannot be resent, so a 401 is retried once only when the
	// request carries a content factory that builds a fresh instance.
	private async Task<HttpResponseMessage> SendStreamedOnce(HttpRequestMessage request, string token, CancellationToken cancellationToken)
	{
		request.Headers.Authorization = Bearer(token);
		HttpResponseMessage firstResponse = await base.SendAsync(request, cancellationToken);
		// Without a content factory the 401 response is returned to the caller, because a streamed
		// body cannot be sent twice.
		if (firstResponse.StatusCode != HttpStatusCode.Unauthorized || !request.Options.TryGetValue(AuthenticatedRequestOptions.ContentFactory, out Func<HttpContent>? contentFactory))
		{
			return firstResponse;
		}

		// The first response is disposed before the retry, since the caller only ever sees the
		// retry's response.
		firstResponse.Dispose();
		await _tokenProvider.RefreshTokensAsync();
		// The factory builds new content for the retry; content headers are not copied on this
		// path.
		using var retry = CloneRequest(request, contentFactory());
		retry.Headers.Authorization = Bearer(_tokenProvider.GetAccessTokenAsync());
		return await base.SendAsync(retry, cancellationToken);
	}

	private static AuthenticationHeaderValue Bearer(string token)
	{
		return new AuthenticationHeaderValue("Bearer", token);
	}

	// No declared content is a bodiless request and safe to buffer; a known length within the cap is the
	// common byte[] case; an unknown length (chunked/streaming) or an over-cap length is streamed once.
	private bool ShouldBuffer(HttpContent? content)
	{
		if (content == null)
		{
			return true;
		}

		long? contentLength = content.Headers.ContentLength;
		// An unknown length returns false, and so does one above the cap; with the 10 MiB default,
		// 10485760 bytes is buffered and 10485761 is streamed.
		return contentLength is { } known && known <= _maxBufferedBodyBytes;
	}

	private static HttpRequestMessage CloneRequest(HttpRequestMessage original, HttpContent? content)
	{
		var clone = new HttpRequestMessage(original.Method, original.RequestUri)
		{
			Version = original.Version,
			Content = content
		};
		foreach (KeyValuePair<string, IEnumerable<string>> header in original.Headers)
		{
			// Headers are copied without validation so values already accepted on the original are
			// not rejected again.
			clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
		}

		return clone;
	}

	private static HttpRequestMessage CloneRequest(HttpRequestMessage original, byte[]? body, List<KeyValuePair<string, IEnumerable<string>>>? contentHeaders)
	{
		if (body is null)
		{
			return CloneRequest(original, null);
		}

		var content = new ByteArrayContent(body);
		if (contentHeaders is not null)
		{
			foreach (KeyValuePair<string, IEnumerable<string>> header in contentHeaders)
			{
				// Content-Length is recomputed by ByteArrayContent from the buffered body; re-adding the
				// original header alongside it would produce two Content-Length values.
				if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
				{
					content.Headers.TryAddWithoutValidation(header.Key, header.Value);
				}
			}
		}

		return CloneRequest(original, content);
	}
}
