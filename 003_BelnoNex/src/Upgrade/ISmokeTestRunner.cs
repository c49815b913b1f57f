using System.Threading;
using System.Threading.Tasks;

namespace BelnoNex.Upgrade;

/// <summary>
/// Runs the freshly-installed binaries and confirms the expected build, returning a structured <see cref="SmokeTestResult"/>.</summary>
internal interface ISmokeTestRunner
{
    /// <summary>
    /// Failures come back inside the result object, and expectedBuild is the build the new binaries
    /// must report.
    /// </summary>
    Task<SmokeTestResult> RunAsync(string installFolder, PlatformInfo platform, string expectedBuild, CancellationToken ct);
}
