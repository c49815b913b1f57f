using System.Buffers.Text;
using System.Text.Json;

namespace BelnoNex.Auth;

/// <summary>
/// Reads the exp claim of a JWT.
/// </summary>
public static class JwtExpiry
{
	private const int PayloadSegmentIndex = 1;
	private const int MinimumSegmentCount = 2;

	/// <summary>
	/// Returns the token expiration in UTC, or null when the token is not a JWT or carries no numeric exp claim.
	/// </summary>
	/// <param name="jwt">The raw token.</param>
	public static DateTime? ReadUtc(string? jwt)
	{
		if (string.IsNullOrEmpty(jwt))
		{
			return null;
		}

		string[] segments = jwt.Split('.');
		// One dot is enough: only the payload segment is read and the signature is never checked.
		if (segments.Length < MinimumSegmentCount)
		{
			return null;
		}

		try
		{
			// Base64Url accepts the unpadded segment as it appears in a JWT; malformed input
			// throws FormatException, which yields null.
			byte[] payload = Base64Url.DecodeFromChars(segments[PayloadSegmentIndex].AsSpan());
			using JsonDocument document = JsonDocument.Parse(payload);
			// A non-numeric or non-integer exp, such as a string or 1.5, yields null rather than
			// an error.
			return document.RootElement.TryGetProperty("exp", out JsonElement exp) &&
				exp.ValueKind == JsonValueKind.Number &&
				exp.TryGetInt64(out long seconds)
					? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
					: null;
		}
		catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
		{
			return null;
		}
	}
}
