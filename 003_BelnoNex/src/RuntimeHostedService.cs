/*
 * Runs the data source load as a hosted background task: it logs the configuration in effect, then
 * either performs one load or hands control to the Cron schedule, and finally stops the host so
 * the process ends. Each load gets its own dependency-injection scope. In that scope the
 * env-scoped configuration is reloaded before ExternalLoadRunner is resolved and run. A failed
 * one-shot load or a Cron that does not parse sets exit code 1, while cancellation through the
 * stopping token ends quietly. The injected options, time service and logging settings are held
 * read-only and shared by every run.
 */
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Services;
using BelnoNex.Commands;
using BelnoNex.Configuration;
using BelnoNex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelnoNex;

internal sealed partial class RuntimeHostedService : BackgroundService
{
    private static readonly TimeSpan MinimumDelayBetweenRuns = TimeSpan.FromMinutes(5);

    private readonly ILogger<RuntimeHostedService> _logger;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly RuntimeRunOptions _runOptions;
    private readonly ITimeService _timeService;
    private readonly ExternalLoadConfiguration _configuration;
    private readonly RuntimeLogLevelController _logLevels;
    private readonly LogFormatSetting _logFormat;
    private readonly IConfiguration _hostConfiguration;

    public RuntimeHostedService(
        ILogger<RuntimeHostedService> logger,
        IServiceScopeFactory serviceScopeFactory,
        IHostApplicationLifetime hostApplicationLifetime,
        RuntimeRunOptions runOptions,
        ITimeService timeService,
        ExternalLoadConfiguration configuration,
        RuntimeLogLevelController logLevels,
        LogFormatSetting logFormat,
        IConfiguration hostConfiguration)
    {
        _logger = logger;
        _serviceScopeFactory = serviceScopeFactory;
        _hostApplicationLifetime = hostApplicationLifetime;
        _runOptions = runOptions;
        _timeService = timeService;
        _configuration = configuration;
        _logLevels = logLevels;
        _logFormat = logFormat;
        _hostConfiguration = hostConfiguration;
    }

    /// <summary>
    /// StopApplication sits in the finally block, so every path through this method ends the host:
    /// a one-shot load that succeeds or fails, a schedule that returns, a handled error, or a
    /// cancellation.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        LogEffectiveConfiguration();

        try
        {
            if (string.IsNullOrWhiteSpace(_runOptions.Cron))
            {
                // One-shot mode, chosen when Cron is null, empty or whitespace; the restart flag
                // from the run options is passed straight through to the runner.
                var success = await DoIngestion(_runOptions.Restart, stoppingToken);
                if (!success)
                {
                    Environment.ExitCode = 1;
                    return;
                }
            }
            else
            {
                await RunScheduled(_runOptions.Cron, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (FormatException ex)
        {
            // A Cron that does not parse ends as a failed load does: logged, exit code 1.
            _logger.LogError(ex, "Invalid cron expression '{Cron}'", _runOptions.Cron);
            Environment.ExitCode = 1;
        }
        finally
        {
            _hostApplicationLifetime.StopApplication();
        }
    }

    private async Task DelayUntil(DateTimeOffset target, CancellationToken ct)
    {
        // A target at or before now gives a zero or negative delay, and the method returns without
        // waiting; for example, a target 30 seconds ago yields -30 s and no wait. If ct is
        // cancelled, the wait ends by throwing.
        var delay = target - _timeService.GetOffsetNow();
        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay, ct);
        }
    }

    /// <summary>
    /// Returns the runner's result, or false if reloading, resolving or running throws; the
    /// exception is logged with the provider key and data source id. The scope is disposed either
    /// way, and a new scope per call gives each load fresh scoped services.
    /// </summary>
    private async Task<bool> DoIngestion(bool restart, CancellationToken ct)
    {
        using var scope = _serviceScopeFactory.CreateScope();

        try
        {
            // Refresh env-scoped configuration before each load.
            await ReloadConfiguration(scope, ct);

            // Resolved only after the reload has completed, from the same scope.
            var runner = scope.ServiceProvider.GetRequiredService<ExternalLoadRunner>();
            return await runner.Run(restart);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error in data source load: provider {ProviderKey}, data source {DataSourceUuid} - details above",
                _configuration.DataSource.ProviderKey, _configuration.DataSource.Uuid);
            return false;
        }
    }

    // The configuration this runtime actually uses, written as one line at Information so it is
    // visible without raising the log level.
    internal void LogEffectiveConfiguration()
    {
        StartupConfiguration.LogStartup(_logger, Program.AppName);

        // The runtime log is shown as a full path taken from the file sink setting, or as
        // "(console only)" when that setting is absent. The mode reads one-shot when Cron is
        // blank.
        _logger.LogInformation(
            "Effective configuration: config {ConfigPath}, working folder {WorkingFolder}, provider {ProviderKey}, data source {DataSourceUuid}, format {Format}, mode {Mode}, extract-only {ExtractOnly}, log level {LogLevel} (source: {LogLevelSource}), log format {LogFormat} (source: {LogFormatSource}), runtime log {RuntimeLogPath}, sensitive logging {SensitiveLoggingEnabled}",
            _runOptions.ConfigPath,
            Path.GetFullPath(_configuration.General.WorkingFolder),
            _configuration.DataSource.ProviderKey,
            _configuration.DataSource.Uuid,
            _configuration.DataSource.Format,
            string.IsNullOrWhiteSpace(_runOptions.Cron) ? "one-shot" : $"cron '{_runOptions.Cron}'",
            _configuration.General.ExtractOnly,
            _logLevels.Switch.MinimumLevel,
            _logLevels.Source,
            _logFormat.Format,
            _logFormat.Source,
            _hostConfiguration["Serilog:WriteTo:file:Args:path"] is { } runtimeLog ? Path.GetFullPath(runtimeLog) : "(console only)",
            _hostConfiguration.GetValue<bool>("Development:SensitiveLogging"));
    }

    /// <summary>
    /// Resolves the provider from the given scope and awaits its reload, passing the cancellation
    /// token through.
    /// </summary>
    private static async Task ReloadConfiguration(IServiceScope scope, CancellationToken ct)
    {
        var provider = scope.ServiceProvider.GetRequiredService<IEnvConfigurationProvider>();
        await provider.ReloadAsync(ct);
    }
}
