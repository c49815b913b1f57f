namespace BelnoNex.Upgrade;

/// <summary>
/// Everything the new build needs to take the folder over; it's carried on its command line, not a file.
/// </summary>
internal sealed record HandOverRequest(StagedUpgrade Staged, string InstallFolder, string OldBuild, int ParentPid, int WaitSeconds, bool Force, string? LogLevel, bool Verbose, string? LogFormat);
