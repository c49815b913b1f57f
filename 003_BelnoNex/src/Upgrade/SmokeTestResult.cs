/*
 * Defines the smoke-test outcome and a runner that starts the newly installed runtime with
 * --version, waits up to a timeout, and checks the combined output for the expected build id.
 * CreateStartInfo builds the command through PlatformInfo.ConfigureEntry unless a factory is
 * supplied; on timeout the process tree is killed and its output drained within a bounded wait.
 */
using System.Diagnostics;

namespace BelnoNex.Upgrade;

/// <summary>
/// Passed gives the outcome; Message holds the trimmed output on success or the reason on failure.
/// </summary>
internal sealed record SmokeTestResult(bool Passed, string Message);

/// <summary>
/// Runs the new runtime from its own folder with --version and checks that it printed the build id.
/// When no build id is expected, any output passes.
/// </summary>
internal sealed class ProcessSmokeTest(TimeSpan timeout, Func<string, PlatformInfo, ProcessStartInfo>? startInfoFactory = null) : ISmokeTestRunner
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(120);

    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(10);

    public async Task<SmokeTestResult> RunAsync(string installFolder, PlatformInfo platform, string? expectedBuild, CancellationToken ct)
    {
        // A supplied factory replaces CreateStartInfo, so it has to redirect both streams itself,
        // since RunAsync reads them.
        var startInfo = (startInfoFactory ?? CreateStartInfo)(installFolder, platform);

        using var process = Process.Start(startInfo);
        if (process is null)
            return new SmokeTestResult(false, "the new runtime process did not start");

        // Both streams are read before waiting, so a full pipe buffer cannot stall the child while
        // its exit is awaited.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);

        // The linked source fires on either the caller's token or the timeout; the filter below
        // sends only the timeout case to the kill path, while caller cancellation propagates.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            await KillAndObserve(process, output, error);
            return new SmokeTestResult(false, $"the new runtime did not finish within {timeout.TotalSeconds:0} s");
        }

        var combined = await output + await error;

        if (expectedBuild is null)
        {
            return string.IsNullOrWhiteSpace(combined)
                ? new SmokeTestResult(false, "the new runtime printed nothing")
                : new SmokeTestResult(true, combined.Trim());
        }

        // The match is ordinal: build id abc123 passes only if that exact text appears somewhere
        // in stdout or stderr.
        return combined.Contains(expectedBuild, StringComparison.Ordinal)
            ? new SmokeTestResult(true, combined.Trim())
            : new SmokeTestResult(false, $"output does not contain the build id {expectedBuild}: {combined.Trim()}");
    }

    internal static ProcessStartInfo CreateStartInfo(string installFolder, PlatformInfo platform)
    {
        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = installFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // On Linux the native apphost is used when present, otherwise the dotnet host.
        platform.ConfigureEntry(startInfo, installFolder);

        // Added after ConfigureEntry, so it follows the DLL path when the dotnet host is used.
        startInfo.ArgumentList.Add("--version");
        return startInfo;
    }

    private static async Task KillAndObserve(Process process, Task<string> output, Task<string> error)
    {
        try
        {
            // The whole tree is killed, so children started by the runtime do not outlive the
            // test.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // already gone
        }

        // Each wait is capped at KillWait, ten seconds, so a timed-out test still returns in
        // bounded time.
        using var bound = new CancellationTokenSource(KillWait);
        try
        {
            await process.WaitForExitAsync(bound.Token);
            await Task.WhenAll(output, error).WaitAsync(KillWait);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or IOException)
        {
            // A grandchild process may still hold a redirected pipe open after the tree kill.
        }
    }
}
