using Torlatro.Ingestion.Shared.Enums;
namespace Torlatro.Ingestion.Shared.Logging;
/// <summary>
/// Fluent API to log message by severity and tag into the log
/// </summary>
public interface IIngestionLogger
{
    /// <summary>
    /// Asynchronously writes <paramref name="log"/> to message log in service responsible for message logs
    /// </summary>
    /// <param name="severity">Severity of the log</param>
    /// <param name="log">Data of the log</param>
    /// <returns>Task</returns>
    Task Log(SeverityEnum severity, IngestionLog log);
}
