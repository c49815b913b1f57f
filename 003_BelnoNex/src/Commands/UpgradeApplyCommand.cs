using BelnoNex.Upgrade;
using Serilog;

namespace BelnoNex.Commands;

/// <summary>
/// Entrypoint of the hidden upgrade-apply verb.
/// </summary>
internal static class UpgradeApplyCommand
{
    /// <summary>
    /// Must match the Verb attribute on UpgradeApplyOptions.
    /// </summary>
    private const string Verb = "upgrade-apply";

    /// <summary>
    /// The hidden verb carries its working directory explicitly, so the configuration
    /// lookup does not have to guess where the host was started from.
    /// </summary>
    public static string? ResolveWorkingDirectory(string[] args)
    {
        // Only when the hidden verb is the first argument; other verbs keep the usual lookup.
        if (args.Length == 0 || args[0] != Verb)
            return null;

        var i = Array.IndexOf(args, "--target");
        // A missing value or a directory that does not exist gives null rather than a guessed
        // path.
        return i >= 0 && i + 1 < args.Length && Directory.Exists(args[i + 1]) ? Path.GetFullPath(args[i + 1]) : null;
    }

    /// <summary>
    /// The directory whose appsettings an upgrade-apply run must use, or <c>null</c> when no
    /// working directory was given or it has no appsettings.
    /// </summary>
    public static string? ResolveConfigurationDirectory(string[] args)
    {
        var target = ResolveWorkingDirectory(args);
        // Falls back to null so the default lookup is used when the target has no
        // appsettings.json.
        return target is not null && File.Exists(Path.Combine(target, "appsettings.json")) ? target : null;
    }

    /// <summary>Treats an empty value or the literal "none" as absent.</summary>
    private static string? NoneToNull(string? value) =>
        string.IsNullOrEmpty(value) || value == "none" ? null : value;

    public static async Task Run(UpgradeApplyOptions options)
    {
        // Installed first so signals during the swap do not end the process midway.
        SignalShield.Install();

        // Blocks until standard input is closed, so the apply waits for its caller to close the
        // pipe.
        await Console.In.ReadToEndAsync();

        var target = Path.GetFullPath(options.Target);
        var context = new UpgradeContext(
            target,
            Path.GetTempPath(),
            false,
            PlatformInfo.Detect(),
            options.OldBuild ?? "unknown");

        var workflow = new UpgradeApplyWorkflow(
            context,
            RuntimeProcessLocator.Create(),
            new ProcessSmokeTest(ProcessSmokeTest.DefaultTimeout),
            new PhysicalSwapFileSystem(),
            Log.Logger);

        var result = await workflow.RunAsync(
            new ApplyRequest(
                StagingFolder: Path.GetFullPath(options.Staging),
                Package: options.Package,
                Sha1: NoneToNull(options.Sha1),
                NewBuild: NoneToNull(options.Build),
                OldBuild: options.OldBuild ?? "unknown",
                ParentPid: options.ParentPid,
                WaitSeconds: options.Wait,
                Force: options.Force),
            CancellationToken.None);

        // Set as the exit code rather than thrown, so the caller reads the outcome from the
        // process status.
        Environment.ExitCode = result.ExitCode;
    }
}
