using CommandLine;

namespace BelnoNex.Commands;

/// <summary>
/// As with the runtime's other commands, <c>--config</c> is the data source configuration; its
/// <c>IngestionCloud</c> section is used to ask where the latest build is published.
/// </summary>
[Verb("upgrade", isDefault: false, HelpText = "Upgrade this runtime to the latest public build")]
internal sealed class UpgradeOptions
{
    /// <summary>
    /// Data source connection config. Its <c>IngestionCloud</c> section is used to ask where the
    /// latest build is published.
    /// </summary>
    [Option('c', "config", Required = true,
        HelpText = "Data source connection config; its IngestionCloud section is used to ask where the latest build is published.")]
    public required string DataSourceConfigurationPath { get; init; }

    /// <summary>Kill runtime processes from this folder that are still running after the wait.</summary>
    [Option("force", Required = false, Default = false,
        HelpText = "Kill runtime processes from this folder that are still running after the wait.")]
    public bool Force { get; init; }

    /// <summary>Install even when the installed build is already the latest.</summary>
    [Option("reinstall", Required = false, Default = false,
        HelpText = "Install even when the installed build is already the latest.")]
    public bool Reinstall { get; init; }

    /// <summary>
    /// The initializer matches Default so a directly built instance also waits 30 seconds.
    /// </summary>
    [Option("wait", Required = false, Default = 30,
        HelpText = "Seconds to wait for other runtime processes from this folder to exit.")]
    public int Wait { get; init; } = 30;

    /// <summary>
    /// Logging flags shared with the other verbs.
    /// </summary>
    [Option("log-level", Required = false, HelpText = "Minimum log level for this run: Verbose|Debug|Information|Warning|Error|Fatal. Overrides appsettings.")]
    public string? LogLevel { get; init; }

    [Option("verbose", Required = false, Default = false, HelpText = "Shorthand for --log-level Debug.")]
    public bool Verbose { get; init; }

    [Option("log-format", Required = false, HelpText = "Log output format: text or json (compact JSON for log shippers). Overrides Serilog:Format in appsettings.")]
    public string? LogFormat { get; init; }
}
