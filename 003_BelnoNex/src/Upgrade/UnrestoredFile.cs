using System.Text.Json.Serialization;

namespace BelnoNex.Upgrade;

/// <summary>
/// A manifest-listed file the swap couldn't put back - it says where the working copy was set aside,
/// or that there never was one.
/// </summary>
internal sealed record UnrestoredFile(
	[property: JsonPropertyName("file")] string File,
	[property: JsonPropertyName("aside")] string? Aside)
{
	/// <summary>
	/// A null Aside means no copy was set aside, so the message asks for a manual fix.
	/// </summary>
	public string Describe() => Aside is not null
		? $"{File} (restore it from {Aside})"
		: $"{File} (remove it or restore its previous contents by hand)";
}
