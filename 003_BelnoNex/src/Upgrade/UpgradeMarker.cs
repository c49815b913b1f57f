namespace BelnoNex.Upgrade;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The small file at the install-folder root that marks an upgrade as in-flight.
///
/// It is the whole of the crash-recovery story. The container writes it before it stops itself, a
/// freshly started container reads it to report the outcome, and the file is deleted only once
/// that outcome is reported -- so a crash at any point leaves something the next start can act on.
/// </summary>
/// <remarks>
/// Kept deliberately primitive: plain JSON with camel-case keys, readable by the shell fallback
/// when the container never comes back up.
/// </remarks>
internal sealed record UpgradeMarker
{
    /// <summary>The marker's file name, relative to the install folder.</summary>
    public const string FileName = ".dir-upgrade-in-progress";

    /// <summary>Work is under way; the outcome is not yet known.</summary>
    public const string RunningState = "running";

    /// <summary>The upgrade gave up. The files named in <see cref="Unrestored"/> may have been left mid-swap.</summary>
    public const string FailedState = "failed";

    /// <summary>"running" while work is under way, "failed" once the upgrade has given up.</summary>
    [JsonPropertyName("state")]
    public required string State { get; init; }

    /// <summary>The PID of the process that owns the work -- the one the shell fallback polls.</summary>
    [JsonPropertyName("pid")]
    public required int Pid { get; init; }

    /// <summary>The PID of the console-worker being stopped by hand; 0 when there is none.</summary>
    [JsonPropertyName("parentPid")]
    public required int ParentPid { get; init; }

    /// <summary>The UTC instant the upgrade started.</summary>
    [JsonPropertyName("startedAtUtc")]
    public required DateTime StartedAtUtc { get; init; }

    /// <summary>
    /// Files that could not be restored from backup after a failure. Empty on success. The next
    /// start reports these loudly: the install needs a human.
    /// </summary>
    [JsonPropertyName("unrestored")]
    public IReadOnlyList<UnrestoredFile> Unrestored { get; init; } = [];

    /// <summary>
    /// Keys come from the JsonPropertyName attributes, not from a naming policy; indentation only
    /// keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The marker's path for the given install folder.</summary>
    public static string PathIn(string installFolder) => Path.Combine(installFolder, FileName);

    /// <summary>Whether an upgrade is currently recorded as in-flight.</summary>
    public static bool Exists(string installFolder) => File.Exists(PathIn(installFolder));

    /// <summary>
    /// Reads the marker, or returns <c>null</c> when there is none, or the file cannot be read such
    /// that it records an upgrade (a half-written leftover, for instance -- the caller treats that
    /// the same as a stale marker).
    /// </summary>
    public static UpgradeMarker? TryRead(string installFolder)
    {
        try
        {
            var path = PathIn(installFolder);
            // A missing required property throws JsonException, which the catch below turns into
            // null. A literal JSON null also yields null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpgradeMarker>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Every unreadable case collapses to null, which Inspect reports as Stale.
            return null;
        }
    }

    /// <summary>
    /// Classifies the marker against the processes that own it.
    ///
    /// <paramref name="isProcessAlive"/> is injected so the rule is testable without spawning
    /// processes: a PID only counts as running while it is alive, because a marker orphaned by a
    /// SIGKILL or an OOM would otherwise block every future upgrade forever.
    /// </summary>
    public static MarkerStatus Inspect(string installFolder, Func<int, bool> isProcessAlive, out UpgradeMarker? marker)
    {
        marker = null;

        // Existence is checked separately because TryRead returns null both for a missing file and
        // for an unreadable one. A missing file is None; an unreadable one is Stale.
        if (!Exists(installFolder))
        {
            return MarkerStatus.None;
        }

        marker = TryRead(installFolder);
        if (marker is null)
        {
            return MarkerStatus.Stale;
        }

        // Checked before liveness: a failed marker stays Failed after its process has exited,
        // until someone deletes the file.
        if (marker.State == FailedState)
        {
            return MarkerStatus.Failed;
        }

        // Only Pid is tested; ParentPid plays no part. Any State other than "failed", including an
        // unknown string, is judged by liveness alone.
        return isProcessAlive(marker.Pid) ? MarkerStatus.Running : MarkerStatus.Stale;
    }

    /// <summary>Writes the marker into the install folder.</summary>
    public void Write(string installFolder) =>
        AtomicFile.WriteText(PathIn(installFolder), JsonSerializer.Serialize(this, JsonOptions));

    /// <summary>Deletes the marker. Absent is not an error.</summary>
    public static void Delete(string installFolder)
    {
        try
        {
            // File.Delete does not throw for an absent file. A missing install folder throws
            // DirectoryNotFoundException, an IOException, which is caught below.
            File.Delete(PathIn(installFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort. A surviving marker is caught on the next start via the PID, and a
            // surviving FAILED marker is reported again -- both are the safe direction to fail in.
        }
    }
}
