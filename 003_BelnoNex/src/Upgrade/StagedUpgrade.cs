namespace BelnoNex.Upgrade;

/// <summary>
/// A package that has been fetched and unpacked, handed from <c>di-runtime upgrade</c> (the new
/// build, which checks and downloads) to the old build's <c>upgrade-apply</c> (which swaps it into
/// the install folder).
///
/// The apply phase runs the NEW entry-assembly but the OLD code -- that is the whole point, since
/// the new code is what gets swapped. It cannot reach the new build's hidden command or the new
/// <see cref="UpgradeWorkflow"/>, so the swap has to live on the old code's surface and depend on
/// nothing that changes between versions. Passing this staging folder across that boundary is what
/// keeps the two decoupled.
/// </summary>
/// <param name="TempFolder">
/// The download's work folder. Equals its parent of <see cref="StagingFolder"/>; passed separately
/// so the apply phase can delete the whole thing without knowing how it was laid out.
/// </param>
/// <param name="StagingFolder">The extracted package -- the tree the apply phase swaps in.</param>
/// <param name="Package">The archive name that was fetched, for the reinstall record.</param>
/// <param name="Sha1">The package's SHA-1 as the server advertised it, for the reinstall record.</param>
/// <param name="NewBuild">
/// The build identifier <b>per the new entry-assembly inside the staging folder</b> -- not the one
/// serving the command -- so the failure message can name the version that was being installed.
/// </param>
internal sealed record StagedUpgrade(string TempFolder, string StagingFolder, string Package, string Sha1, string NewBuild);
