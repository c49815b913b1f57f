namespace BelnoNex.Upgrade;

using Serilog;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Runs the preparing half of an upgrade: checks the environment, looks for a new package,
/// downloads and verifies it and unpacks it into a staging folder for the old build to apply.
///
/// Failures are caught into the returned result rather than ending the process, so the workflow
/// is testable without the process dying under the test host.
/// </summary>
internal sealed class UpgradeWorkflow
{
    private UpgradeContext _context;
    private IPackageSource _source;
    private ILogger _log;
    private readonly List<string> _messages;
    private readonly ResultWriter _result;

    /// <param name="context">The environment the workflow runs against.</param>
    /// <param name="source">Where a new package is obtained from.</param>
    /// <param name="log">The file log. Never the console: stdout is the upgrade's error code.</param>
    public UpgradeWorkflow(UpgradeContext context, IPackageSource source, ILogger log)
    {
        _context = context;
        _source = source;
        _log = log;
        _messages = new List<string>();
        _result = new ResultWriter(log, context.Output, context.Error);
    }

    /// <summary>
    /// The check / download / verify / unpack half of the upgrade: everything that can fail and is
    /// therefore worth doing BEFORE anything is stopped. Only this half runs in the new code.
    /// </summary>
    /// <remarks>
    /// On success the result carries <see cref="PrepareResult.Staged"/> for the old code to apply
    /// and <see cref="PrepareResult.Finished"/> is <c>null</c>; on failure, or when already current,
    /// it is the other way round.
    ///
    /// On success the downloaded files are NOT deleted -- the apply phase needs them, and this
    /// process exits almost immediately afterwards, leaving its own temp folder behind. They are
    /// left inside a unique per-run folder under the temp root instead, for the OS to reclaim. That
    /// costs a little disk only on an actual upgrade; deleting them here would mean handing them
    /// across a process boundary, which is precisely the coupling this split exists to avoid.
    /// </remarks>
    /// <param name="request">The user's intent, from the command line.</param>
    /// <param name="ct">A cancellation token; honoured at the check, the download, and between stages.</param>
    /// <returns>Either a result to report and exit with, or a staged package to apply.</returns>
    public async Task<PrepareResult> PrepareAsync(UpgradeRequest request, CancellationToken ct)
    {
        // The folder name is a timestamp to the second plus 8 hex characters of a GUID, so two
        // runs started in the same second still get separate folders.
        var runId = Guid.NewGuid().ToString("N")[..8];
        var tempFolder = Path.Combine(
            _context.TempRoot,
            $"dir-upgrade-{_context.UtcNow():yyyyMMddHHmmss}-{runId}");

        // result stays null when an exception escapes, as cancellation does, so the finally
        // deletes the folder on that path too.
        PrepareResult? result = null;
        try
        {
            // The stages below can fail in ways that should be reported as an upgrade failure
            // rather than allowed to propagate as an unhandled crash -- and the console is not
            // always the right target: as the worker's sibling the upgrade may be running with no
            // terminal at all, and anything written to stdout is interpreted by the shell fallback
            // as an error code. So failures are caught into a PrepareResult and reported afterwards.
            try
            {
                result = await ExecuteAsync(request, tempFolder, ct);
                return result;
            }
            catch (UpgradeException ex)
            {
                // UpgradeException messages are already written for the user, so they are reported
                // as they stand and are not logged with a stack trace.
                result = Finish(Fail(exitCode: 1, ex.Message));
                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OperationCanceledException is not caught here; it propagates to the caller after
                // the finally has removed the temp folder.
                _log.Error(ex, "Upgrade failed");
                result = Finish(Fail(exitCode: 1, $"Upgrade failed: {ex.Message}"));
                return result;
            }
        }
        finally
        {
            // Only a run that staged something keeps its folder: that folder IS the staged upgrade.
            // Everything else -- up to date, already current, or failed -- removes it here.
            if (result?.Staged is null)
            {
                TryDeleteFolder(tempFolder);
            }
        }
    }

    private async Task<PrepareResult> ExecuteAsync(UpgradeRequest request, string tempFolder, CancellationToken ct)
    {
        // ---- Environment ------------------------------------------------------------------
        Step("preflight", "checking the environment");

        // In a container the image IS the application: updating it in place is meaningless, and
        // worse -- swapping the files under a running container would pull rug. Refuse early.
        if (_context.InContainer)
        {
            return Finish(Fail(1, "DIR in a container is updated by pulling a new di-runtime image."));
        }

        if (!_context.Platform.IsWindows && !_context.Platform.IsLinux && !_context.Platform.IsMacOS)
        {
            return Finish(Fail(1, "The upgrade command is supported on Windows, Linux and macOS only."));
        }

        // Runs before the marker check and any network call, so an unwritable install folder fails
        // before anything is downloaded. It throws UpgradeException, which PrepareAsync reports as
        // exit code 1.
        CheckWriteAccess();

        // ---- A crashed or in-flight previous upgrade --------------------------------------
        var conflict = CheckMarker();
        // Null means there was no marker or a stale one, and both carry on.
        if (conflict is not null)
        {
            return Finish(conflict);
        }

        // ---- What is running and what is available ----------------------------------------
        var installed = InstalledPackage.TryRead(_context.InstallFolder, f =>
            Warn($"Ignoring the unsafe path '{f}' from the previous package list."));

        // installed is null on a first install, and SelectPackage receives it as it is.
        var package = _context.Platform.SelectPackage(installed);

        Step("check", $"looking for a new build of {package}");

        // The SHA-1 compare is the whole up-to-date check, so it is the single most important
        // piece of work this command does -- and the easiest thing to silently get wrong. A SHA-1
        // that comes back null (an old server, or a renamed property) must downgrade to "cannot
        // check, so treat as out of date", never to LIE and say "up to date": that would strand
        // every installion on a stale build with no error anywhere. Installed.Sha1 == null is the
        // first-install case and always upgrades.
        var remoteSha1 = await _source.GetRemoteSha1Async(package, ct);
        // A null remote SHA-1 skips the comparison and falls through to the download, exactly as a
        // mismatch would.
        if (remoteSha1 is null)
        {
            Warn("The server did not return a usable SHA-1, so the up-to-date check is skipped.");
        }
        else if (!request.Reinstall && installed is not null
            && installed.Sha1 == remoteSha1 && installed.Package == package)
        {
            // All three must hold: no reinstall request, the same package name, and a SHA-1 equal
            // under ordinal, case-sensitive ==. A platform that now selects a different package
            // upgrades even when the hashes match.
            Say("Already up to date (" + remoteSha1 + ").");
            return Finish(Done(exitCode: 0));
        }

        // ---- Download and verify ----------------------------------------------------------
        Step("download", $"downloading {package}");
        // The folder is created only here, so runs that stop earlier leave nothing on disk;
        // TryDeleteFolder checks that it exists before deleting it.
        Directory.CreateDirectory(tempFolder);

        var zipPath = Path.Combine(tempFolder, "package.zip");
        // The SHA-1 the server LABELS the download with, and the one verified against below.
        var downloadSha1 = await _source.DownloadAsync(package, zipPath, ct);

        // The hash is taken from the file as written to disk, so it covers the bytes that will be
        // extracted.
        var localSha1 = await ComputeSha1Async(zipPath, ct);

        // The download's OWN checksum, not remoteSha1 (the metadata's). They are normally the
        // same file, but if they ever disagree (a stale metadata cache, a CDN serving two
        // versions) this is what says so, and falling back to "remote" cannot catch it because it
        // IS remote. And when the server sent no labelled hash there is nothing to compare, which
        // is a real weakening of the check that is worth SAYING, since it protects nothing.
        if (downloadSha1 is null)
        {
            Warn("The download had no usable SHA-1, so its checksum could not be verified.");
        }
        else if (!string.Equals(downloadSha1, localSha1, StringComparison.OrdinalIgnoreCase))
        {
            // This comparison ignores case because localSha1 is always lowercase while the
            // server's label may be in either case.
            throw new UpgradeException(
                $"The download is corrupt: SHA-1 {localSha1} does not match the published SHA-1 {downloadSha1}.");
        }

        // ---- Unpack into the staging folder -----------------------------------------------
        Step("stage", "extracting the package");

        var staging = Path.Combine(tempFolder, "staging");
        var paths = PackageStager.Extract(zipPath, staging, _context.Limits, _context.Platform);

        // This check runs before ReadBuildId, so a package without the entry file fails with a
        // message that names the file.
        if (!paths.Contains(_context.Platform.EntryFile))
        {
            throw new UpgradeException($"The package does not contain {_context.Platform.EntryFile}.");
        }

        // Read the build identifier from the NEW code that will actually serve the next command --
        // dropped into the staging folder but not yet swapped in -- not from this process (still the
        // old build). See StagedUpgrade.NewBuild for why this cannot be answered near the top.
        var newBuild = _context.ReadBuildId(Path.Combine(staging, _context.Platform.EntryFile));

        // The archive is not part of the package proper (see PackageStager), and leaving it in the
        // staging folder would have the swap copy a SECOND copy of the package into the install.
        File.Delete(zipPath);

        // ---- Hand over to the new code ----------------------------------------------------
        // This is the whole point of the split: stop here. Swapping, stopping the worker and the
        // marker are deliberately NOT in this process -- they all belong to the code being
        // replaced, and the new code is precisely what must not be the thing running while they
        // happen. The old build's upgrade-apply takes over from the staging folder.
        Step("hand-over", "starting the new build to apply the upgrade");

        // localSha1 is the value recorded: it is the hash of the bytes actually staged, and it is
        // present even when the server sent no SHA-1.
        return new PrepareResult(
            Finished: null,
            Staged: new StagedUpgrade(tempFolder, staging, package, localSha1, newBuild));
    }

    /// <summary>
    /// Decides what a leftover marker means. Returns a finished result to stop with, or
    /// <c>null</c> to carry on.
    ///
    /// Three states, and the ordering here is load-bearing:
    ///
    /// FAILED first, because it is the dangerous one -- ignoring it would let a second upgrade
    /// swap new code over the files an earlier rollback could not restore.
    ///
    /// Then liveness, which must precede the staleness decision: a live marker orphaned by a
    /// SIGKILL or an OOM cannot record its own demise, so staleness is only provable by asking
    /// whether the owning PID is still there.
    /// </summary>
    private UpgradeResult? CheckMarker()
    {
        var status = UpgradeMarker.Inspect(
            _context.InstallFolder, _context.IsProcessAlive, out var marker);

        switch (status)
        {
            case MarkerStatus.Failed:
                // marker is non-null here, because Inspect returns Failed only after a successful
                // read.
                var paths = marker!.Unrestored.Select(f => "  " + f.Describe());
                return Fail(1,
                    "A previous upgrade could not roll back. Restore the files it lists, then delete " +
                    UpgradeMarker.PathIn(_context.InstallFolder) + ":" +
                    Environment.NewLine + string.Join(Environment.NewLine, paths));

            case MarkerStatus.Running:
                // Running is likewise returned only after a successful read, so marker is set.
                return Fail(1, $"Another upgrade is running (PID {marker!.Pid}).");

            case MarkerStatus.Stale:
                // A previous upgrade died without recording its outcome (SIGKILL, OOM, a machine
                // reboot mid-upgrade). Nothing to recover -- and the next successful upgrade
                // simply replaces the marker, so deleting it here would be redundant work.
                Warn("A previous upgrade did not finish; its marker is stale and will be replaced.");
                // Stale continues into the upgrade and leaves the old marker file on disk.
                return null;

            default:
                return null;
        }
    }

    private void CheckWriteAccess()
    {
        // A cheap probe rather than an access-control query: this is what actually answers
        // "can I write here right now", which is the only question that matters.
        var probe = Path.Combine(_context.InstallFolder, $".dir-upgrade-probe-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpgradeException(
                $"Cannot write to {_context.InstallFolder}. " +
                "Run as administrator, or as the user that owns the folder.", ex);
        }
    }

    private static async Task<string> ComputeSha1Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // Lowercase, to match the server's SHA-1.
        return Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, ct));
    }

    /// <summary>
    /// Deletes the per-run temp folder, best effort: a locked or already-removed folder must not
    /// turn the run's outcome into a reported failure.
    /// </summary>
    private void TryDeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                // This deletes recursively, including any staging folder; it is reached only when
                // nothing was handed over.
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left behind in %TEMP%, where the OS eventually reclaims it.
            _log.Debug(ex, "Could not delete the temp folder {Folder}", folder);
        }
    }

    /// <summary>Logs the start of a stage.</summary>
    private void Step(string step, string detail)
    {
        _log.Information("[{Step}] {Detail}", step, detail);
    }

    private void Say(string message)
    {
        // Say reaches the result writer as well as the message list; Warn below only logs, so
        // warnings never reach stdout.
        _result.Info(message);
        _messages.Add(message);
    }

    private void Warn(string message)
    {
        _log.Warning("{Message}", message);
        // Warnings still travel with the final result through the message list.
        _messages.Add(message);
    }

    /// <summary>Ends the upgrade with an error result.</summary>
    private UpgradeResult Fail(int exitCode, string message)
    {
        _result.Error(message);
        _messages.Add(message);
        // The returned result carries every message collected so far, including this one and any
        // earlier warnings.
        return Done(exitCode);
    }

    private UpgradeResult Done(int exitCode) => new(exitCode, _messages);

    /// <summary>Wraps an upgrade outcome with no staged package to apply.</summary>
    private static PrepareResult Finish(UpgradeResult result) =>
        new(Finished: result, Staged: null);
}
