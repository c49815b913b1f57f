using System;
using Serilog.Events;

namespace BelnoNex.Configuration;

// Logging-related options the Runtime pre-parses out of its raw command-line args before the host
// is built. Both logging concerns live on the raw command line on purpose: these options take
// effect (at the latest) while the host's configuration is being resolved, i.e. before CommandLine
// is bound - the --log-format side must additionally take effect before the Serilog pipeline is
// created, which CommandLine's [Value]/[Option] attributes cannot reach.
internal sealed record CliLoggingArgs(LogEventLevel? Level, string? Format)
{
    /// <summary>
    /// Scans every token, so a flag may appear anywhere; when a flag repeats, the last valid
    /// occurrence wins. A value that fails to parse is skipped silently and the flag is treated as
    /// absent.
    /// </summary>
    public static CliLoggingArgs Parse(string[] args)
    {
        LogEventLevel? level = null;
        bool verbose = false;
        string? format = null;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--verbose":
                    verbose = true;
                    break;
                case "--log-level" when i + 1 < args.Length
                                        && Enum.TryParse(args[i + 1], ignoreCase: true, out LogEventLevel parsed):
                    level = parsed;
                    break;
                // Matching is case-sensitive here, so "--log-format JSON" is ignored, unlike the
                // case-insensitive --log-level match.
                case "--log-format" when i + 1 < args.Length
                                         && args[i + 1] is LogFormatSetting.Text or LogFormatSetting.Json:
                    format = args[i + 1];
                    break;
            }
        }

        // --verbose is the pre-existing shorthand for --log-level Debug; an explicit --log-level
        // wins over it.
        return new CliLoggingArgs(level ?? (verbose ? LogEventLevel.Debug : null), format);
    }

    /// <summary>
    /// Stands for "no logging flags given", so Resolve falls through to configuration and the level
    /// stays unpinned.
    /// </summary>
    public static readonly CliLoggingArgs None = new(null, null);
}
