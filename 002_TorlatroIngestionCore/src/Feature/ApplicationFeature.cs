/*
 * Defines features tied to a major.minor version and decides whether an application version has
 * reached one. A version qualifies when its major is higher, or when the majors match and its
 * minor is at least the feature's.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Feature;

public sealed record ApplicationFeature
{
    // 01.01
    public static readonly ApplicationFeature BlockNextIngestionBeforeConfirmation = new(1, 1);

    // 01.02
    public static readonly ApplicationFeature InformTenantAfterIngestionScheduled = new(1, 2);

    // 01.03
    public static readonly ApplicationFeature UseEncryptionPrefix = new(1, 3);
    
    private ApplicationFeature(int majorVersion, int minorVersion)
    {
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
    }

    public int MajorVersion { get; }

    public int MinorVersion { get; }

    /// <summary>
    /// Example for feature 1.3: versions 1.2 and 0.9 give false, while 1.3, 1.5 and 2.0 give true.
    /// </summary>
    public bool Active(int majorVersion, int minorVersion)
    {
        if (majorVersion != MajorVersion)
        {
            return majorVersion > MajorVersion;
        }

        return minorVersion >= MinorVersion;
    }

    public bool Active(ApplicationVersionInfo version)
    {
        return Active(version.Major, version.Minor);
    }

    public bool Inactive(ApplicationVersionInfo version)
    {
        return !Active(version.Major, version.Minor);
    }
}
