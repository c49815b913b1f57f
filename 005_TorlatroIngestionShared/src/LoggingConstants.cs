namespace Torlatro.Ingestion.Shared;
/// <summary>
/// Constants for working with message logs
/// </summary>
public static class LoggingConstants
{
    /// <summary>
    /// Each value is a property name written into log events. Renaming one changes the key under
    /// which new entries are found.
    /// </summary>
    public const string TenantLogProperty = "Tenant";
    /// <summary>
    /// Serilog LogContext property carrying the ingestion correlation id. Stamped
    /// onto every log emitted in a request/job scope so failures in any bounded
    /// context (File Service, Ingestion-File, Ingestion-Elements, callbacks) can be
    /// traced back to a single upstream caller.
    /// </summary>
    public const string CorrelationLogProperty = "IngestionCorrelationId";
    /// <summary>
    /// Serilog LogContext property carrying the batch webhook-dispatcher dispatch id
    /// (for example the durable ingestion-file webhook outbox id). This is intentionally distinct from
    /// CorrelationLogProperty,  a batch dispatcher may reuse it across outbox rows,  so
    /// one-dispatch send/pickup logs need a stable dispatch-only key.
    /// </summary>
    public const string CallbackDeliveryLogProperty = "CallbackDeliveryId";
    public const string IngestionFileLogProperty = "IngestionFileLog";
    /// <summary>
    /// Application name and version are written under separate keys.
    /// </summary>
    public const string SourceApplicationLogProperty = "SourceApplication";
    public const string SourceApplicationVersionLogProperty = "SourceApplicationVersion";
    /// <summary>
    /// Serilog LogContext property set while a Quartz trigger is firing.
    /// </summary>
    public const string QuartzLogProperty = "Quartz";
}
