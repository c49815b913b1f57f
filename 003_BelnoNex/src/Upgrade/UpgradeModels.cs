namespace BelnoNex.Upgrade;

/// <summary>
/// What the <c>upgrade</c> command was asked for on the command line.
/// </summary>
internal sealed record UpgradeRequest(
    int WaitSeconds,
    bool Force,
    bool Reinstall);

/// <summary>
/// What the apply step was given: which staged tree to copy from, which package and build it is,
/// which process started it, and how long to wait for other runtimes.
/// </summary>
internal sealed record ApplyRequest(
    string StagingFolder,
    string? Package,
    string? Sha1,
    string? NewBuild,
    string? OldBuild,
    int ParentPid,
    int WaitSeconds,
    bool Force);

/// <summary>
/// What the upgrade amounted to: the exit code and the messages it produced.
/// </summary>
internal sealed record UpgradeResult(int ExitCode, IReadOnlyList<string> Messages);
