/*
 * Routes Serilog events into per-operation log files. IngestionRuntimeLogger opens a file,
 * registers its writer in a shared static dictionary keyed by path, and pushes that path onto the
 * log context as "IngestionFileLog". The sink reads this property from each event and writes the
 * formatted line to the matching writer. Disposing unregisters the writer, pops the property and
 * closes the stream.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using ILogger = Serilog.ILogger;

namespace Torlatro.Ingestion.Worker.Common.Logging;


public sealed class IngestionLoggerFileSink : ILogEventSink
{
    private readonly MessageTemplateTextFormatter _textFormatter = new(
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {IngestionCorrelationId} {Message:lj}{NewLine}{Exception}",
        null);
    /// <summary>
    /// One lock for every file, so formatting is serialized across all writers.
    /// </summary>
    private readonly object _lock = new ();

    public void Emit(LogEvent logEvent)
    {
        var file = ((ScalarValue)logEvent.Properties["IngestionFileLog"]).Value as string;


        if (IngestionRuntimeLogger.Writers.TryGetValue(file ?? string.Empty, out var writer))
        {
            lock (_lock)
            {
                _textFormatter.Format(logEvent, writer);
            }
        }
    }
}

public sealed class IngestionRuntimeLogger : IDisposable
{
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, StreamWriter> Writers =  new();

    private readonly string _logFile;
    private readonly IDisposable _disposable;
    private readonly StreamWriter _streamWriter;

    private IngestionRuntimeLogger(string logFile)
    {
        _logFile = logFile;
        // Events logged in this async flow carry the path until disposal.
        _disposable = Serilog.Context.LogContext.PushProperty("IngestionFileLog", logFile, true);
        // FileShare.ReadWrite lets the file be read while it is being written; AutoFlush makes
        // each line visible at once.
        var fileStream = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        _streamWriter = new StreamWriter(fileStream) { AutoFlush = true };
            
        // If the path is already registered, the earlier writer stays registered.
        Writers.TryAdd(logFile, _streamWriter);
    }
    
    public static IngestionRuntimeLogger FileLog(string logFile)
    {
        return new IngestionRuntimeLogger(logFile);
    }
    
    public void Dispose()
    {
        // The writer is removed before it is closed, so the sink stops finding it first.
        Writers.TryRemove(_logFile, out _);
        _disposable.Dispose();
        _streamWriter.Dispose();
    }
}
