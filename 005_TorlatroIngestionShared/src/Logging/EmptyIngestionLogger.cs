/*
 * Null-object ingestion logger: every log call is discarded and returns an already completed task.
 */
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Shared.Logging
{
    public sealed class EmptyIngestionLogger : IIngestionLogger
    {
        public Task Log(SeverityEnum severity, IngestionLog log)
        {
            return Task.CompletedTask;
        }
    }
}
