using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Enums;

namespace BelnoNex.Services;

/// <summary>
/// Forwards the extractor's ingestion log entries into the runtime's logger, mapping the ingestion
/// severity to a log level.
/// </summary>
internal sealed class RuntimeIngestionLogger : IIngestionLogger
{
    private readonly Microsoft.Extensions.Logging.ILogger<RuntimeIngestionLogger> _logger;

    public RuntimeIngestionLogger(Microsoft.Extensions.Logging.ILogger<RuntimeIngestionLogger> logger)
    {
        _logger = logger;
    }

    public Task Log(SeverityEnum severity, IngestionLog log)
    {
        // Severities other than Warning and Error, including unknown ones, log at Information.
        var level = Microsoft.Extensions.Logging.LogLevel.Information;
        if (severity == SeverityEnum.Warning)
        {
            level = Microsoft.Extensions.Logging.LogLevel.Warning;
        }
        else if (severity == SeverityEnum.Error)
        {
            level = Microsoft.Extensions.Logging.LogLevel.Error;
        }

        // Extractor args are attached as a logging scope so they stay structured properties instead of
        // being appended into the message text.
        var scope = log.Args
            .ToDictionary(a => a.Key, a => a.Value);

        // A null in a using statement is allowed and disposes nothing, so no scope is opened when
        // there are no args.
        using (scope.Count > 0 ? _logger.BeginScope(scope) : null)
        {
            _logger.Log(level, "Ingestion [{Tag}] {IngestionLogMessage}", log.Tag, log.Message);
            return Task.CompletedTask;
        }
    }
}
