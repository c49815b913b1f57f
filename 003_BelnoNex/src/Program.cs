using System.Globalization;
using CommandLine;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Security;
using BelnoNex.Commands;
using BelnoNex.Configuration;
using BelnoNex.Upgrade;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Serilog;

namespace BelnoNex;

/// <summary>
/// Entry point. Startup order matters: culture, working directory, configuration, log levels, then
/// the logger, and only after that the command dispatch.
/// </summary>
internal static class Program
{
    internal const string AppName = "BelnoNex";

    /// <summary>
    /// Set when a command passes the process on to another one. While it is set, argument errors
    /// are not reported and the logger is left open rather than flushed.
    /// </summary>
    internal static bool HandedOver { get; set; }

    /// <summary>
    /// The runtime log-level switch. The configuration sets the initial level, a level given on
    /// the command line overrides it, and a configuration reload re-reads the configuration level.
    /// </summary>
    internal static RuntimeLogLevelController LogLevels { get; } = new();

    /// <summary>
    /// The log level flags given on the command line.
    /// </summary>
    internal static CliLoggingArgs LoggingArgs { get; private set; } = CliLoggingArgs.None;

    /// <summary>
    /// The file log format. Text until the configuration has been built in <see cref="Main"/>,
    /// which then sets the format it resolved.
    /// </summary>
    internal static LogFormatSetting LogFormat { get; private set; } = new("text", "default");

    private static readonly StartupConfiguration.LoggerAppProperties LoggerProperties = new(AppName);

    public static async Task Main(string[] args)
    {
        // Threads created later default to invariant formatting, so parsing and logging do not
        // depend on the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        // The ReDoS time budget is seeded from REGEX_DEFAULT_MATCH_TIMEOUT; whether it was set
        // explicitly is logged once the logger exists.
        var explicitMatchTimeout = TenantPattern.ApplyProcessDefaultMatchTimeout();

        // The working directory comes from the arguments when one is given, otherwise from the
        // app's own folder. It is set before the configuration is built, so relative paths resolve
        // against it.
        var workingDirectory = UpgradeApplyCommand.ResolveWorkingDirectory(args)
                               ?? Path.GetDirectoryName(AppContext.BaseDirectory)!;
        Directory.SetCurrentDirectory(workingDirectory);

        // Log flags are parsed before the configuration is built because Build takes them as
        // input.
        LoggingArgs = CliLoggingArgs.Parse(args);

        var (configuration, logFormat) = RuntimeConfiguration.Build(
            UpgradeApplyCommand.ResolveConfigurationDirectory(args) ?? AppContext.BaseDirectory,
            LoggingArgs);
        LogFormat = logFormat;

        // The configuration level is applied first and a command-line level after it, so the
        // command line wins at startup. A later reload re-applies only the configuration level.
        LogLevels.ApplyConfiguration(configuration);
        if (LoggingArgs.Level is { } cliLevel)
        {
            LogLevels.ApplyCli(cliLevel);
        }

        // Re-read the configured log level whenever the configuration reloads.
        ChangeToken.OnChange(configuration.GetReloadToken, () => LogLevels.ApplyConfiguration(configuration));

        // Proxy default credentials come from configuration and are on unless turned off.
        ProxyHttpClientFactory.SendDefaultProxyCredentials =
            configuration.GetValue<bool>("Proxy:UseDefaultCredentials", true);

        // The logger is controlled by the shared switch, so level changes from a reload or the
        // command line take effect without rebuilding it.
        Log.Logger = StartupConfiguration
            .ConfigureBootstrapLogger(
                new LoggerConfiguration()
                    .ReadFrom.Configuration(configuration)
                    .MinimumLevel.ControlledBy(LogLevels.Switch),
                LoggerProperties)
            .CreateBootstrapLogger();

        // Warns when a proxy is in use, so a run that fails on the network says whether a proxy
        // is the likely cause.
        SsrfProxyCoverage.WarnIfProxied(Log.Logger);

        // Clears a previous version's files left behind by an upgrade.
        OldFileCleaner.Run(AppContext.BaseDirectory, Log.Logger);

        // These warnings wait until here because they need the logger, which only now exists.
        StartupConfiguration.LogMissingMatchTimeout(explicitMatchTimeout);
        LogFormat.WarnIfRejected(Log.Logger);

        try
        {
            // Every verb's handler is tried in turn. Only the verb that parsed actually runs; the
            // others do nothing.
            var parsed = Parser.Default.ParseArguments<IngestOptions, UploadOptions, UpgradeOptions, UpgradeApplyOptions>(args);
            await parsed.WithParsedAsync<IngestOptions>(IngestCommand.Run);
            await parsed.WithParsedAsync<UploadOptions>(UploadCommand.Run);
            await parsed.WithParsedAsync<UpgradeApplyOptions>(UpgradeApplyCommand.Run);
            await parsed.WithParsedAsync<UpgradeOptions>(UpgradeCommand.Run);

            // Parse errors are reported only while the process has not been handed over.
            if (!HandedOver)
            {
                parsed.WithNotParsed(errors =>
                {
                    Environment.ExitCode = 1;
                    Log.Error("Invalid command line arguments provided: {Errors}",
                        string.Join(", ", errors.Select(e => e.ToString())));
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception from a command ends up as a logged error with exit code 1 instead of
            // an unhandled crash.
            Environment.ExitCode = 1;
            Log.Error(ex, "Exception occurred while running application");
        }
        finally
        {
            if (!HandedOver)
            {
                // The log is flushed only when this process still owns it; after a handover it is
                // left alone.
                await Log.CloseAndFlushAsync();
            }
        }
    }
}
