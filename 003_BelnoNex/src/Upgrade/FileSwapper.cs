namespace BelnoNex.Upgrade;

/// <summary>
/// install.md §3.12's swap step. Old files are renamed aside before new ones land, so a
/// rename is the atomic "hot-swap" primitive.
/// </summary>
internal sealed class FileSwapper
{
    private readonly ISwapFileSystem _fs;
    private readonly Func<DateTime> _utcNow;

    public const string AppSettingsFile = "appsettings.json";
    public const string AppSettingsNewFile = "appsettings.json.new";

    public FileSwapper(ISwapFileSystem fs, Func<DateTime> utcNow)
    {
        _fs = fs;
        _utcNow = utcNow;
    }

    /// <summary>
    /// Checks every package path is safe to resolve against the install folder, and throws
    /// before anything is touched if one is not.
    /// </summary>
    public static void ValidateNewFiles(string installFolder, IEnumerable<string> newFiles)
    {
        // Checks every path up front, before any file is touched, so an unsafe path fails the
        // whole swap with nothing changed.
        var unsafePath = newFiles.FirstOrDefault(f => !InstallPath.TryResolve(installFolder, f, out _));
        if (unsafePath is not null)
        {
            throw new UpgradeException($"The package contains an unsafe path: {unsafePath}");
        }
    }

    /// <summary>
    /// Swaps a fully extracted release into the install folder. Returns whether the swap wrote
    /// a pending <c>appsettings.json.new</c> - the caller records that on the upgrade run, so the
    /// runtime prints its one-off notice.
    /// </summary>
    public bool Swap(
        SwapJournal journal,
        string installFolder,
        string stagingFolder,
        IReadOnlyList<string> newFiles,
        IReadOnlyList<string> oldFiles,
        Action<string>? onWarning = null)
    {
        ValidateNewFiles(installFolder, newFiles);

        // Unsafe entries in the previous list are skipped with a warning instead of failing the
        // upgrade.
        var previous = InstallPath.Filter(installFolder, oldFiles,
            f => onWarning?.Invoke($"Ignoring the unsafe path '{f}' from the previous package list."));

        // appsettings.json is the one user-authored file; a swap squashes it. When this
        // package ships a new one, copy that aside to .new instead of overwriting - a pending
        // file rather than a clobber (install.md §3.12). Gating on "this package ships
        // appsettings.json" rather than comparing hashes keeps the behaviour right for a user
        // who hand-edits and for a different build that happens to reuse the version number.
        var appSettingsExists = _fs.Exists(Combine(installFolder, "appsettings.json"));

        // The relative path each new file lands at. Equal to newFiles unless appsettings.json
        // is diverted.
        var lands = newFiles
            .Select(f => (RelativePath: f, Destination: appSettingsExists && f == "appsettings.json" ? "appsettings.json.new" : f))
            .ToList();

        // One rename per distinct destination (overlapping old/new paths collapse), a copy per
        // new file, so every move is recorded - and Rollback can reverse exactly what was done.
        var collisions = lands
            .Select(t => t.Destination)
            .Concat(previous.Where(f => f != "appsettings.json"))
            .Distinct(StringComparer.Ordinal);
        // Every existing file at a new destination or a previous path is moved aside before
        // anything is copied. A collision is never overwritten in place.
        foreach (var relative in collisions)
        {
            var path = Combine(installFolder, relative);
            if (_fs.Exists(path))
            {
                MoveAside(journal, path);
            }
        }

        // The copy is recorded before it runs, so a copy that fails partway is still cleaned up by
        // Rollback.
        foreach (var (relativePath, destination) in lands)
        {
            var destinationPath = Combine(installFolder, destination);
            // Creates any subfolder the new file needs. CreateDirectory does nothing if the folder
            // already exists.
            _fs.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            journal.AddCopy(destinationPath);
            _fs.Copy(Combine(stagingFolder, relativePath), destinationPath);
        }

        // True only when an existing appsettings.json caused the new one to be diverted to .new.
        return appSettingsExists && newFiles.Contains("appsettings.json");
    }

    /// <summary>
    /// Resolves a failed upgrade by walking the journal in reverse: restoring a moved-aside
    /// original or clearing out a copied-in file. Returns the paths it could not
    /// put back.
    /// </summary>
    public IReadOnlyList<UnrestoredFile> Rollback(SwapJournal journal)
    {
        var failures = new List<UnrestoredFile>();

        // The journal is undone from last to first. A failed restore is recorded and the walk
        // continues, so one bad file does not stop the others.
        foreach (var entry in journal.Entries.Reverse())
        {
            if (entry.Aside is null)
            {
                // A copied-in file has no original to put back, so it is removed.
                RemoveCopied(entry.Path, failures);
                continue;
            }

            try
            {
                _fs.Move(entry.Aside, entry.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The original is left under its aside name, which is reported so it can be
                // restored by hand.
                failures.Add(new UnrestoredFile(entry.Path, entry.Aside));
            }
        }

        return failures;
    }

    /// <summary>
    /// A copied-in file has no original to restore - remove it. If it cannot be deleted,
    /// rename it aside instead; if that fails too, it is reported as not restored.
    /// </summary>
    private void RemoveCopied(string path, List<UnrestoredFile> failures)
    {
        try
        {
            _fs.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                // A timestamped suffix keeps a file that cannot be deleted out of the way without
                // colliding with other renamed files.
                _fs.Move(path, $"{path}.failed-{Timestamp()}");
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                failures.Add(new UnrestoredFile(path, Aside: null));
            }
        }
    }

    /// <summary>
    /// Deletes the files this swap moved aside (see SwapJournal.AsideFiles), reporting each
    /// file it could not delete to <paramref name="onFailure"/>.
    /// </summary>
    public void DeleteAsideFiles(SwapJournal journal, Action<string, Exception> onFailure)
    {
        // Called only once the swap is kept. Copy entries have no aside file, so they are not
        // touched here.
        foreach (var path in journal.AsideFiles)
        {
            try
            {
                _fs.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                onFailure(path, ex);
            }
        }
    }

    /// <summary>
    /// Renames the file to a .old name. A stale .old is deleted first; if that delete fails, a
    /// timestamped name is used instead, for example "x.dll.old-20240101120000".
    /// </summary>
    private void MoveAside(SwapJournal journal, string path)
    {
        var aside = $"{path}.old";
        if (_fs.Exists(aside))
        {
            try
            {
                _fs.Delete(aside);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                aside = $"{path}.old-{Timestamp()}";
            }
        }

        _fs.Move(path, aside);
        journal.AddRename(path, aside);
    }

    /// <summary>
    /// This granularity is one second, so two fallbacks in the same second produce the same name.
    /// </summary>
    private string Timestamp() => _utcNow().ToString("yyyyMMddHHmmss");

    /// <summary>
    /// Manifest paths use '/'. They are converted to the OS separator before being combined with
    /// the folder.
    /// </summary>
    private static string Combine(string folder, string relative) =>
        Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
}
