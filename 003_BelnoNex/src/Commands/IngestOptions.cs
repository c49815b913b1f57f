/*
 * Command-line options for the ingest verb, bound by the CommandLine parser. IngestCommand puts
 * the config path and restart flag into its startup services; the three logging options match
 * those of the other verbs.
 */
using CommandLine;

namespace BelnoNex.Commands;

/// <summary>
/// With isDefault set, arguments that name no verb parse as ingest.
/// </summary>
[Verb("ingest", isDefault: true, HelpText = "Run data source ingestion")]
internal sealed class IngestOptions
{
    /// <summary>
    /// Read relative to the working directory, not the app's content root; IngestCommand also
    /// stores its full path.
    /// </summary>
    [Option('c', "config", Required = true, HelpText = "Data source connection config")]
    public required string DataSourceConfigurationPath { get; init; }

    [Option('r', "restart", Required = false, Default = false, HelpText = "Wipe local data source state and request cloud-side restart before ingesting")]
    public bool Restart { get; init; }

    [Option("log-level", Required = false, HelpText = "Minimum log level for this run: Verbose|Debug|Information|Warning|Error|Fatal. Overrides appsettings.")]
    public string? LogLevel { get; init; }

    [Option("verbose", Required = false, Default = false, HelpText = "Shorthand for --log-level Debug.")]
    public bool Verbose { get; init; }

    [Option("log-format", Required = false, HelpText = "Log output format: text or json (compact JSON for log shippers). Overrides Serilog:Format in appsettings.")]
    public string? LogFormat { get; init; }
}
