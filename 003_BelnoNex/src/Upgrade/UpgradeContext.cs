/*
 * Carries the install folder, temp root, container flag, platform and running build, plus
 * init-settable hooks for waiting, the clock, build-id reading, process liveness, manifest
 * writing, decompression limits and the two output writers, each defaulting to the live
 * implementation.
 */
using System.Reflection;

namespace BelnoNex.Upgrade;

internal sealed record UpgradeContext(string InstallFolder, string TempRoot, bool InContainer, PlatformInfo Platform, string CurrentBuild)
{
	public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = (delay, ct) => Task.Delay(delay, ct);

	public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

	/// <summary>
	/// Yields null when the product version is blank or the file can't be read, so callers must
	/// cope with a missing build id.
	/// </summary>
	public Func<string, string?> ReadBuildId { get; init; } = BuildIdReader.Read;

	public Func<int, bool> IsProcessAlive { get; init; } = RuntimeProcessLocator.IsAlive;

	public Action<InstalledPackage, string> WriteManifest { get; init; } = (manifest, folder) => manifest.Write(folder);

	public Torlatro.Ingestion.Shared.Security.DecompressionLimits Limits { get; init; } = Torlatro.Ingestion.Shared.Security.DecompressionLimits.Default;

	public TextWriter Output { get; init; } = Console.Out;

	public TextWriter Error { get; init; } = Console.Error;

	/// <summary>
	/// The entry assembly's informational version, or "unknown" when it has none.
	/// </summary>
	public static string DetectCurrentBuild() =>
		Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
}
