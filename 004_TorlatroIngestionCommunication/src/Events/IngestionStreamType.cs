/*
 * Gives the ingestion services shared stream names as typed keys: fixed scheduler streams as
 * static instances, and per-worker names built from an identifier.
 */
namespace Torlatro.Ingestion.Communication.Events;

// purpose: Defines sharable known stream types

public sealed record IngestionStreamType(string Key)
{
#region Shared
    public static IngestionStreamType IngestionFinished { get; } = new IngestionStreamType(
    Key: "scheduler.ingestion_finished.stream");
    public static IngestionStreamType IngestionStarted { get; } = new IngestionStreamType(
    Key: "scheduler.ingestion_started.stream");
    public static IngestionStreamType Scheduler { get; } = new IngestionStreamType(
    Key: "scheduler.stream");
    public static IngestionStreamType SchedulerHealth { get; } = new IngestionStreamType(
    Key: "scheduler.health.stream");
    #endregion
    public sealed class Worker
    {
        /// <summary>
        /// Yields worker#7 for identifier 7, with no .stream suffix, unlike Health.
        /// </summary>
        public static string Basic(string identifier)
        {
            return $"worker#{identifier}";
        }
        public static string Health(string identifier)
        {
            return $"worker#{identifier}.health.stream";
        }
    }
    /// <summary>
    /// Lets an instance stand in for its Key string; a null instance throws.
    /// </summary>
    public static implicit operator string(IngestionStreamType instance) => instance.Key;
}
