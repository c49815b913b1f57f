/*
 * Command-line options for the upload verb: the data source config, the zip file to send, and the
 * log level, verbose and log format options the other verbs also take.
 */
using CommandLine;

namespace BelnoNex.Commands;

[Verb("upload", isDefault: false, HelpText = "Upload a zip file to the ingestion cloud")]
internal sealed class UploadOptions
{
    [Option('c', "config", Required = true, HelpText = "Data source connection config")]
    public required string DataSourceConfigurationPath { get; init; }

    /// <summary>
    /// Inside this class the name Path refers to this property, so System.IO.Path members need full
    /// qualification here.
    /// </summary>
    [Option('p', "path", Required = true, HelpText = "Path to the zip file to upload")]
    public required string Path { get; init; }

    [Option("log-level", Required = false, HelpText = "Minimum log level for this run: Verbose|Debug|Information|Warning|Error|Fatal. Overrides appsettings.")]
    public string? LogLevel { get; init; }

    [Option("verbose", Required = false, Default = false, HelpText = "Shorthand for --log-level Debug.")]
    public bool Verbose { get; init; }

    [Option("log-format", Required = false, HelpText = "Log output format: text or json (compact JSON for log shippers). Overrides Serilog:Format in appsettings.")]
    public string? LogFormat { get; init; }
}
