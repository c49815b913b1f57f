using System.Reflection;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Worker.Common.Logging;
using Torlatro.Ingestion.Worker.Common.Options;
using BelnoNex.Configuration;
using Serilog.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Settings.Configuration;

namespace BelnoNex.Commands;

internal static class IngestCommand
{
    /// <summary>
    /// Runs until the console host is stopped, for example by Ctrl+C.
    /// </summary>
    public static Task Run(IngestOptions options) =>
        CreateHostBuilder(options, Program.LogFormat, AppContext.BaseDirectory).RunConsoleAsync();

    /// <summary>
    /// The host graph for an ingest run, factored out of <see cref="Run"/> so it can be built
    /// without being run.
    /// </summary>
    internal static IHostBuilder CreateHostBuilder(
        IngestOptions options, LogFormatSetting logFormat, string contentRoot) =>
        Host.CreateDefaultBuilder()
            .UseContentRoot(contentRoot)
            .ConfigureHostConfiguration(b => b.AddEnvironmentVariables())
            .ConfigureAppConfiguration(b =>
            {
                // Added last, so the computed format overrides win over appsettings and
                // environment values.
                b.AddInMemoryCollection(FormatOverrides(b, logFormat));
            })
            .ConfigureServices((context, services) =>
            {
                // The config is read inside ConfigureServices, so a bad file fails the build of
                // the host and no service starts.
                var cfg = ConfigurationReader.Read(options.DataSourceConfigurationPath);

                // Off unless Development:SensitiveLogging is set to true.
                services.AddSingleton(new SensitiveLoggingOptions(context.Configuration.GetValue<bool>("Development:SensitiveLogging")));
                services.AddSingleton(cfg);
                // Run parameters resolved once from the config at startup.
                services.AddSingleton(new RuntimeRunOptions(
                    options.Restart,
                    cfg.General.Cron,
                    cfg.General.RunImmediately,
                    Path.GetFullPath(options.DataSourceConfigurationPath)));
                // Output is always zipped; only the folder and the extract-only flag come from the
                // config.
                services.AddSingleton<IOperationConfigurationProvider>(new WorkerConfigurationProvider(
                    cfg.General.WorkingFolder,
                    cfg.General.ExtractOnly,
                    CompressionType.Zip));

                // Registered after the configuration singleton, which the HTTP client setup
                // resolves.
                services.AddServices(context.Configuration);

                var logLevels = Program.LogLevels;
                services.AddSingleton(logLevels);
                services.AddSingleton(logFormat);
                services.AddHostedService<RuntimeHostedService>();
            })
            .UseSerilog((hostBuilderContext, loggerConfig) =>
            {
                // Name the console and file sink assemblies for ReadFrom.Configuration.
                loggerConfig
                    .ReadFrom.Configuration(hostBuilderContext.Configuration,
                        new ConfigurationReaderOptions(
                            typeof(Serilog.ConsoleLoggerConfigurationExtensions).Assembly,
                            typeof(Serilog.FileLoggerConfigurationExtensions).Assembly))
                    // One level switch shared by all sinks.
                    .MinimumLevel.ControlledBy(Program.LogLevels.Switch)
                    // FromLogContext() carries pushed log scopes onto the events.
                    .Enrich.FromLogContext()
                    .Enrich.With(new SecretMaskingEnricher())
                    // Events tagged with the IngestionFileLog property also go to the
                    // ingestion file sink.
                    .WriteTo.Logger(c => c
                        .Filter.ByIncludingOnly(Matching.WithProperty("IngestionFileLog"))
                        .WriteTo.Sink<IngestionLoggerFileSink>(Serilog.Events.LogEventLevel.Verbose, null));
            });

    /// <summary>
    /// Log format overrides (see <see cref="SerilogFormatOverrides"/>), computed from the
    /// configuration added so far and added as the last app configuration source.
    /// </summary>
    private static Dictionary<string, string?> FormatOverrides(IConfigurationBuilder builder, LogFormatSetting logFormat)
    {
        // A temporary build of the sources so far, used only to read the current format settings.
        var probe = builder.Build();
        try
        {
            // The probe is disposed even when the override computation throws.
            return SerilogFormatOverrides.For(logFormat, probe);
        }
        finally
        {
            (probe as IDisposable)?.Dispose();
        }
    }
}
