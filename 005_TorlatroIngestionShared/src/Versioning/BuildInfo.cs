/*
 * Builds a version description from an assembly's version and its AssemblyMetadata entries named
 * CommitId and CommitDate.
 */
using System.Reflection;

namespace Torlatro.Ingestion.Shared.Versioning;

public sealed record BuildInfo {
	public required string Version { get; init; }
	public string? CommitId { get; init; }

	// Commit date read from invariant-culture assembly metadata; default when missing or unparsable.
	public DateTime CommitDate { get; init; }

	/// <summary>
	/// Computed again on each access. It uses the entry assembly, or the executing one when there
	/// is none.
	/// </summary>
	public static BuildInfo Current => From(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());

	public static BuildInfo From(Assembly assembly) {
		ArgumentNullException.ThrowIfNull(assembly);
		return From(assembly.GetName().Version, assembly.GetCustomAttributes<AssemblyMetadataAttribute>());
	}

	public static BuildInfo From(Version? version, IEnumerable<AssemblyMetadataAttribute> metadata) {
		ArgumentNullException.ThrowIfNull(metadata);
		// Keys match regardless of case. When a key appears twice, for example "CommitId" and
		// "commitid", the value of the last entry is kept.
		Dictionary<string, string?> values = metadata
			.GroupBy(a => a.Key, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);

		values.TryGetValue(nameof(CommitId), out string? commitId);
		values.TryGetValue(nameof(CommitDate), out string? commitDateRaw);

		DateTime commitDate = default;
		// RoundtripKind keeps the kind, so a trailing "Z" gives a UTC value. A blank or unparsable
		// date leaves default(DateTime).
		if (!string.IsNullOrWhiteSpace(commitDateRaw)
			&& DateTime.TryParse(commitDateRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsedDate)) {
			commitDate = parsedDate;
		}

		return new BuildInfo {
			Version = version?.ToString() ?? "0.0.0.0",
			CommitId = string.IsNullOrWhiteSpace(commitId) ? null : commitId,
			CommitDate = commitDate
		};
	}
}
