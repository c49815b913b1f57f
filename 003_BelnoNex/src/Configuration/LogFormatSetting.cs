using Microsoft.Extensions.Configuration;
using Serilog;

namespace BelnoNex.Configuration;

// Console/File output format, independent of the log level (CliLoggingArgs.cs holds the
// other pre-host logging options). Resolution order: --log-format, then the
// Serilog:Format appsettings key, then the text default. Both transports feed the same Resolve -
// the CLI flag is raw-parsed before the host, the config key is read off the configuration
// assembled in RuntimeConfiguration.Build - and SerilogFormatOverrides then rewrites the
// console/file sinks.
internal sealed record LogFormatSetting(string Format, string Source, string? RejectedValue = null)
{
    public const string ConfigurationKey = "Serilog:Format";
    public const string Text = "text";
    public const string Json = "json";

    public static LogFormatSetting Resolve(CliLoggingArgs cli, IConfiguration configuration)
    {
        if (cli.Format is not null)
        {
            // CliLoggingArgs only keeps values the token parser already checked, so no validation
            // is needed on this path.
            return new LogFormatSetting(cli.Format, Source: "cli");
        }

        // Read from the partly built configuration, so only the JSON files are consulted and the
        // in-memory overrides added later in Build cannot affect it.
        var configured = configuration[ConfigurationKey];
        if (string.IsNullOrWhiteSpace(configured))
        {
            return new LogFormatSetting(Text, Source: "default");
        }

        // A configuration typo must never change the process exit code, and the pre-host CLI
        // parser cannot warn through Serilog anyway - normalize quietly and defer the warning to
        // WarnIfRejected once the logger is configured.
        var normalized = configured.Trim().ToLowerInvariant();
        // Example: " JSON " normalizes to "json" and is accepted, while "xml" falls back to text
        // and keeps the untrimmed original for the warning.
        return normalized is Text or Json
            ? new LogFormatSetting(normalized, Source: "appsettings")
            : new LogFormatSetting(Text, Source: "default", RejectedValue: configured);
    }

    public void WarnIfRejected(ILogger logger)
    {
        // Call once the Serilog logger exists; before that, nothing could show the warning.
        if (RejectedValue is null)
        {
            return;
        }

        logger.Warning(
            "Unsupported {ConfigurationKey} value '{Value}' in appsettings - expected text or json; using text",
            ConfigurationKey,
            RejectedValue
        );
    }
}
