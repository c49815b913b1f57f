namespace BelnoNex.Upgrade;

/// <summary>
/// State of the upgrade marker.</summary>
internal enum MarkerStatus
{
    /// <summary>
    /// No marker present, meaning no upgrade is in progress.
    /// </summary>
    None,

    Running,

    /// <summary>
    /// Marker left behind by an upgrade that is no longer running.
    /// </summary>
    Stale,

    Failed,
}
