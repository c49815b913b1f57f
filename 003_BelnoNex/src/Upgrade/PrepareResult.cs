namespace BelnoNex.Upgrade;

/// <summary>
/// The outcome of <see cref="UpgradeWorkflow.PrepareAsync"/>: either a result to report and exit
/// with, or a staged package for the old build to apply.
/// </summary>
/// <param name="Finished">The result to report; <c>null</c> when a package was staged.</param>
/// <param name="Staged">The package to apply; <c>null</c> when the run finished here.</param>
internal sealed record PrepareResult(UpgradeResult? Finished, StagedUpgrade? Staged);
