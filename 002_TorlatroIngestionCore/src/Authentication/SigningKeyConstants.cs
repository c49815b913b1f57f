namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Rotation cadence for signing keys: a new key every 90 days; a demoted key stays available
/// for a further 7 days before it is retired.
/// </summary>
public static class SigningKeyConstants
{
    /// <summary>
    /// With a 7-day overlap a retired key outlives its replacement's start by a week, so tokens
    /// signed just before rotation still verify.
    /// </summary>
    public static readonly TimeSpan RotationCadence = TimeSpan.FromDays(90);
    public static readonly TimeSpan RetireOverlap = TimeSpan.FromDays(7);
}
