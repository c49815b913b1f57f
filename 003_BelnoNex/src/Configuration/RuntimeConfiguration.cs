using System;
using Microsoft.Extensions.Configuration;

namespace BelnoNex.Configuration;

// Assembles the host's configuration: appsettings.json, its per-environment override, then the
// format overrides carrying the console/file sink format (SerilogFormatOverrides). Must run before
// the Serilog pipeline is created - LogFormatSetting.Resolve runs inside Build to settle the
// resolved format (CliLoggingArgs.cs holds the raw --log-format parser it reads).
internal static class RuntimeConfiguration
{
    public static (IConfigurationRoot Root, LogFormatSetting Format) Build(string basePath, CliLoggingArgs cli)
    {
        var configurationBuilder = new ConfigurationManager();
        configurationBuilder
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            // Either variable selects a per-environment override; a missing ASPNETCORE_ENVIRONMENT falls
            // back to Environment, then to Production. The ASPNETCORE_ENVIRONMENT file is added last and wins on
            // conflicting keys.
            .AddJsonFile($"appsettings.{System.Environment.GetEnvironmentVariable("Environment") ?? "Production"}.json",
                optional: true)
            .AddJsonFile($"appsettings.{System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? System.Environment.GetEnvironmentVariable("Environment") ?? "Production"}.json",
                optional: true);

        // Must come after the JSON files and before the overrides, because both Resolve and For
        // read the keys assembled so far.
        var logFormat = LogFormatSetting.Resolve(cli, configurationBuilder);

        // Added last so the rewritten templates replace the matching keys already assembled above
        // (IConfiguration: the later provider wins).
        configurationBuilder.AddInMemoryCollection(SerilogFormatOverrides.For(logFormat, configurationBuilder));

        // The ConfigurationManager is returned as the root, so providers added to it later still
        // take part in lookups.
        return (configurationBuilder, logFormat);
    }
}
