using Serilog;

namespace BelnoNex.Upgrade;

/// <summary>
/// Results always go to the log;
/// when the log does not take the level, they are also written straight to the output.
/// </summary>
internal sealed class ResultWriter
{
    private readonly ILogger _log;
    private readonly TextWriter _output;
    private readonly TextWriter _error;

    public ResultWriter(ILogger log, TextWriter output, TextWriter error)
    {
        _log = log;
        _output = output;
        _error = error;
    }

    public void Info(string message)
    {
        _log.Information("{Message}", message);
        // The check runs after logging, so a message reaches the console only when the logger
        // drops that level. It is never lost and never printed twice.
        if (!_log.IsEnabled(Serilog.Events.LogEventLevel.Information))
            _output.WriteLine(message);
    }

    public void Error(string message)
    {
        _log.Error("{Message}", message);
        if (!_log.IsEnabled(Serilog.Events.LogEventLevel.Error))
            _error.WriteLine(message);
    }
}
