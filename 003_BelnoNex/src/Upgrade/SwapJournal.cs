namespace BelnoNex.Upgrade;

/// <summary>
/// What the old/new swap has done to the install folder, in order, so it can be undone.
/// Rollback walks this in reverse - restoring a moved-aside original or clearing out a copied-in file -
/// so an upgrade that fails partway leaves the previous version intact instead of half overwritten.
/// </summary>
internal sealed class SwapJournal
{
    /// <summary>
    /// Entries appear in the order they were recorded; Rollback undoes them from last to first.
    /// </summary>
    internal IReadOnlyList<JournalEntry> Entries => _entries;

    /// <summary>
    /// The files this swap moved aside - the <see cref="JournalEntry.Aside"/> of every rename entry.
    /// Copy entries have none and do not appear here.
    /// </summary>
    public IEnumerable<string> AsideFiles =>
        _entries.Where(e => e.Aside is not null).Select(e => e.Aside!);

    /// <summary>
    /// The entry is added only after the move has succeeded, so every recorded rename really
    /// happened.
    /// </summary>
    internal void AddRename(string original, string aside) =>
        _entries.Add(new JournalEntry(original, aside));

    /// <summary>
    /// Aside is null for a copy, and that null is what Rollback uses to tell a copy from a rename.
    /// </summary>
    internal void AddCopy(string path) =>
        _entries.Add(new JournalEntry(path, Aside: null));

    private readonly List<JournalEntry> _entries = [];

    internal sealed record JournalEntry(string Path, string? Aside);
}
