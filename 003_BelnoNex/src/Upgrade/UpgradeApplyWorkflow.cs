/*
 * Carries out the install-folder side of an upgrade: it writes a marker, waits for or stops other
 * runtimes running from the folder, swaps the staged files in, smoke-tests the new build, records
 * the new manifest, and rolls back on any failure. RunAsync wraps Execute, which runs
 * WaitForOthers, then StagedFiles and validation, then SwapAndVerify, which falls into Rollback
 * when something throws. Messages from Say, Warn and Fail build up in one list that ends up in the
 * UpgradeResult. Exit codes are 0 on success, 1 on failure, 2 when another runtime blocks and
 * force is off, and 3 when the rollback itself failed.
 */
using Serilog;

namespace BelnoNex.Upgrade;

/// <summary>
/// Everything the helper does with the install folder once it runs: wait for the old process to
/// let go, swap the files, start the new build, roll back when it does not start.
/// </summary>
internal sealed class UpgradeApplyWorkflow
{
    /// <summary>
    /// Each PollUntilGone iteration waits one interval, so its seconds argument is the number of
    /// one-second waits and not a wall-clock limit.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// This is the second, fixed wait that follows the termination signals, whatever WaitSeconds
    /// the request gave.
    /// </summary>
    private const int KillWaitSeconds = 30;

    private readonly UpgradeContext _context;
    private readonly IRuntimeProcessLocator _locator;
    private readonly ISmokeTestRunner _smokeTest;
    private readonly ISwapFileSystem _fileSystem;
    private readonly ILogger _log;
    /// <summary>
    /// This holds every user-facing message in order, and Complete passes it into the result.
    /// </summary>
    private readonly List<string> _messages = [];
    private readonly ResultWriter _result;
    /// <summary>
    /// Only processes whose Terminate call returned no error are kept here. Complete reports them
    /// on every exit path.
    /// </summary>
    private readonly List<RuntimeProcess> _killed = [];

    /// <summary>
    /// RunAsync sets this before any other step, and KeepFailedMarker relies on that when it copies
    /// it.
    /// </summary>
    private UpgradeMarker? _marker;

    public UpgradeApplyWorkflow(UpgradeContext context, IRuntimeProcessLocator locator,
        ISmokeTestRunner smokeTest, ISwapFileSystem fileSystem, ILogger log)
    {
        _context = context;
        _locator = locator;
        _smokeTest = smokeTest;
        _fileSystem = fileSystem;
        _log = log;
        _result = new ResultWriter(_log, _context.Output, _context.Error);
    }

    public async Task<UpgradeResult> RunAsync(ApplyRequest request, CancellationToken ct)
    {
        // The marker is how the service finds out why it is not starting. If it cannot be written,
        // no swap is attempted at all.
        try
        {
            _marker = new UpgradeMarker
            {
                State = "running",
                Pid = Environment.ProcessId,
                ParentPid = request.ParentPid,
                StartedAtUtc = _context.UtcNow(),
            };
            _marker.Write(_context.InstallFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(1, $"Cannot write the upgrade marker: {ex.Message}");
        }

        UpgradeResult result;
        try
        {
            result = await Execute(request, ct);
        }
        catch (UpgradeException ex)
        {
            result = Fail(1, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(ex, "Upgrade failed");
            result = Fail(1, $"Upgrade failed: {ex.Message}");
        }

        // The install is verified or rolled back at this point. Leaving the marker behind would
        // stop the service from ever starting again; a failed rollback is the one exception,
        // and it is written over by KeepFailedMarker.
        if (result.ExitCode != 3)
        {
            UpgradeMarker.Delete(_context.InstallFolder);
        }

        return result;
    }

    private async Task<UpgradeResult> Execute(ApplyRequest request, CancellationToken ct)
    {
        // A non-null value is an already-built Fail result, with exit code 1 or 2.
        var blocked = await WaitForOthers(request, ct);
        if (blocked is not null)
        {
            return blocked;
        }

        // Named the old way, or written on another system: anything unsafe is left out of the
        // rollback deletion rather than guessed at.
        var installed = InstalledPackage.TryRead(
            _context.InstallFolder,
            f => Warn($"Ignoring the unsafe path '{f}' from the previous package list."));

        var newFiles = StagedFiles(request.StagingFolder);
        // This runs before SwapAndVerify, so it comes before any file in the install folder
        // changes.
        FileSwapper.ValidateNewFiles(_context.InstallFolder, newFiles);

        return await SwapAndVerify(request, installed, newFiles, ct);
    }

    /// <summary>
    /// Every file in the staging folder, as forward-slash paths relative to the runtime folder —
    /// the shape the update server serves them in and the installed manifest records.
    /// </summary>
    internal static IReadOnlyList<string> StagedFiles(string stagingFolder) =>
        Directory.EnumerateFiles(stagingFolder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(stagingFolder, f).Replace('\\', '/'))
            .Order(StringComparer.Ordinal)
            .ToList();

    private async Task<UpgradeResult?> WaitForOthers(ApplyRequest request, CancellationToken ct)
    {
        Step("wait", $"waiting up to {request.WaitSeconds} s for other runtime processes");
        // A negative wait is clamped to 0. Then a single scan is made with no delay, for example
        // WaitSeconds -5 gives one FindOthers call.
        var remaining = await PollUntilGone(Math.Max(request.WaitSeconds, 0), request.ParentPid, ct);
        if (remaining.Count == 0)
        {
            return null;
        }

        if (!request.Force)
        {
            var listed = remaining.Select(p => $"  PID {p.Pid}, started {FormatStart(p.StartTimeUtc)}: {p.CommandLine}");
            // The hint shows only when at least one listed process could not be inspected.
            var hint = remaining.Any(p => !p.CanInspect)
                ? " Run upgrade as administrator to inspect all processes."
                : string.Empty;
            // Exit code 2 means nothing was touched and the user has to stop the other runtime or
            // pass force.
            return Fail(2,
                "Another runtime is still running from this folder:" + Environment.NewLine
                + string.Join(Environment.NewLine, listed) + Environment.NewLine
                + "Stop the service or scheduled task, or run again with --force." + hint);
        }

        // Errors are keyed by pid, so the final report can pair a process that is still running
        // with the reason its termination failed.
        var errors = new Dictionary<int, string>();
        foreach (var process in remaining)
        {
            Step("wait", $"stopping process {process.Pid}");
            var error = _locator.Terminate(process);
            if (error is null)
            {
                _killed.Add(process);
            }
            else
            {
                errors[process.Pid] = error;
            }
        }

        // The folder is rescanned even when some Terminate calls failed, because those processes
        // may still exit within the wait.
        remaining = await PollUntilGone(KillWaitSeconds, request.ParentPid, ct);
        if (remaining.Count == 0)
        {
            return null;
        }

        IEnumerable<string> stuck = remaining.Select(p =>
            errors.TryGetValue(p.Pid, out var e) ? $"  PID {p.Pid}: {e}" : $"  PID {p.Pid}: still running");
        return Fail(1,
            "Could not stop these processes:" + Environment.NewLine + string.Join(Environment.NewLine, stuck));
    }

    private async Task<IReadOnlyList<RuntimeProcess>> PollUntilGone(int seconds, int parentPid, CancellationToken ct)
    {
        var remaining = FindOthers(parentPid);
        // The first scan happens with no delay. For example, with seconds 3 and the processes gone
        // after the second delay, the loop makes three scans and two delays, and it never makes
        // more than seconds + 1 scans.
        for (var i = 0; i < seconds && remaining.Count > 0; i++)
        {
            await _context.Delay(PollInterval, ct);
            remaining = FindOthers(parentPid);
        }

        return remaining;
    }

    private IReadOnlyList<RuntimeProcess> FindOthers(int parentPid) =>
        _locator.FindOthers(_context.InstallFolder).Where(p => p.Pid != parentPid).ToList();

    private async Task<UpgradeResult> SwapAndVerify(ApplyRequest request, InstalledPackage? installed,
        IReadOnlyList<string> newFiles, CancellationToken ct)
    {
        var swapper = new FileSwapper(_fileSystem, _context.UtcNow);
        var journal = new SwapJournal();
        // The old manifest bytes are read before the swap so Rollback can put them back exactly.
        var previousManifest = InstalledPackage.ReadBytes(_context.InstallFolder);
        var manifestWritten = false;
        bool appSettingsKept;

        try
        {
            Step("swap", "replacing the runtime files");
            // When no previous manifest could be read, the old file list is empty.
            appSettingsKept = swapper.Swap(journal, _context.InstallFolder, request.StagingFolder,
                newFiles, installed?.Files ?? [], Warn);

            Step("smoke-test", "starting the new build");
            var smoke = await _smokeTest.RunAsync(_context.InstallFolder, _context.Platform, request.NewBuild, ct);
            if (!smoke.Passed)
            {
                // Throwing here sends the smoke-test failure into the same catch, and so into a
                // rollback.
                throw new UpgradeException($"The smoke test failed: {smoke.Message}");
            }

            var installedAt = _context.UtcNow();
            // InstalledAtUtc drops the sub-second ticks, so for example 12:00:00.750 becomes
            // 12:00:00.
            var newManifest = new InstalledPackage
            {
                Sha1 = request.Sha1 ?? "unknown",
                Package = request.Package,
                Build = request.NewBuild ?? "unknown",
                InstalledAtUtc = installedAt.AddTicks(-(installedAt.Ticks % TimeSpan.TicksPerSecond)),
                Files = newFiles,
            };

            // The flag is set before the write, so a write that throws partway still counts and
            // the old manifest is restored.
            manifestWritten = true;
            _context.WriteManifest(newManifest, _context.InstallFolder);
        }
        catch (Exception ex)
        {
            return Rollback(swapper, journal, ex, manifestWritten, previousManifest, request.OldBuild);
        }

        Step("finish", "cleaning up");
        // Aside copies are deleted only after success, since Rollback needs them. A file that
        // cannot be deleted is logged at debug level and does not fail the upgrade.
        swapper.DeleteAsideFiles(journal, (file, e) => _log.Debug(e, "Could not delete {File} yet", file));

        Say($"Updated {request.OldBuild} -> {request.NewBuild ?? "unknown"} " +
            $"(SHA-1 {request.Sha1 ?? "unknown"}).");
        if (appSettingsKept)
        {
            Say("appsettings.json kept; new defaults are in appsettings.json.new.");
        }

        return Complete(0);
    }

    private UpgradeResult Rollback(FileSwapper swapper, SwapJournal journal, Exception cause,
        bool manifestWritten, byte[] previousManifest, string oldBuild)
    {
        Step("rollback", $"restoring the previous files: {cause.Message}");
        // The list is materialised so that a manifest-restore failure can be added to it.
        var failures = swapper.Rollback(journal).ToList();

        if (manifestWritten)
        {
            try { InstalledPackage.Restore(_context.InstallFolder, previousManifest); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The manifest has no aside copy, so the entry names only its path.
                failures.Add(new UnrestoredFile(InstalledPackage.PathIn(_context.InstallFolder),
                    Aside: null));
            }
        }

        if (failures.Count == 0)
        {
            // A complete rollback still counts as failure, with exit code 1, and RunAsync then
            // deletes the marker.
            return Fail(1, $"{cause.Message}{Environment.NewLine}Rolled back to {oldBuild}.");
        }

        KeepFailedMarker(failures);
        // Exit code 3 is the one case in which RunAsync keeps the marker, which now carries the
        // failed state.
        return Fail(3,
            $"{cause.Message}{Environment.NewLine}" +
            "Rollback failed, the install may be inconsistent. Fix by hand:" + Environment.NewLine +
            string.Join(Environment.NewLine, failures.Select(f => "  " + f.Describe())) +
            Environment.NewLine + $"Delete {UpgradeMarker.PathIn(_context.InstallFolder)} afterwards.");
    }

    private void KeepFailedMarker(IReadOnlyList<UnrestoredFile> failures)
    {
        try
        {
            // The with expression copies the running marker, keeping its pid and start time, and
            // changes only the state and the list of unrestored files.
            var failed = _marker! with { State = UpgradeMarker.FailedState, Unrestored = failures };
            failed.Write(_context.InstallFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the write fails it is only logged, and the exit-3 message still lists the files
            // to fix.
            _log.Error(ex, "Could not update the upgrade marker");
        }
    }

    /// <summary>
    /// The "u" format gives a sortable UTC-style text such as 2000-01-02 03:04:05Z.
    /// </summary>
    private static string FormatStart(DateTime? start) => start?.ToString("u") ?? "unknown";

    private void Step(string step, string detail)
    {
        _log.Information("[{Step}] {Detail}", step, detail);
    }

    private void Say(string message)
    {
        // Say writes through the ResultWriter, while Warn only logs. Both add to the returned
        // messages.
        _result.Info(message);
        _messages.Add(message);
    }

    private void Warn(string message)
    {
        _log.Warning("{Message}", message);
        _messages.Add(message);
    }

    private UpgradeResult Fail(int exitCode, string message)
    {
        _result.Error(message);
        _messages.Add(message);
        return Complete(exitCode);
    }

    private UpgradeResult Complete(int exitCode)
    {
        // Stopped processes are reported on failure as well as on success, because they stay
        // stopped either way.
        foreach (var killed in _killed)
        {
            Say($"Stopped process {killed.Pid}: {killed.CommandLine}");
            Say("Restart it the way it was started (service / scheduled task).");
        }

        // Clearing the list keeps the restart hints from repeating if Complete runs again.
        _killed.Clear();
        return new UpgradeResult(exitCode, _messages);
    }
}
