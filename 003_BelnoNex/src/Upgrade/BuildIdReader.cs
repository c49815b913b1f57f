using System.Diagnostics;

namespace BelnoNex.Upgrade;

/// <summary>
/// Reads the build identity a package claims for itself, out of the runtime it ships.
/// </summary>
internal static class BuildIdReader
{
	/// <summary>
	/// The runtime assembly's product version. Null when the version is blank or the file
	/// can't be read.
	/// </summary>
	public static string? Read(string path)
	{
		// Only I/O failures become null; any other exception reaches the caller.
		try
		{
			// Whitespace-only versions count as absent, the same as a missing file.
			var version = FileVersionInfo.GetVersionInfo(path).ProductVersion;

			return string.IsNullOrWhiteSpace(version) ? null : version;
		}
		catch (IOException)
		{
			return null;
		}
	}
}
