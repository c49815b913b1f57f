using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Limit provider that disables the light-events slot, leaving exactly one concurrency
/// slot. Used by same-process workers where the only subscriber is itself a light-slot
/// consumer: sharing the slot with a long-running handler would stall it. With one slot
/// the subscriber runs every handler sequentially and never counts itself as a light consumer.
/// </summary>
public sealed class SingleSlotLimitProvider : IConcurrencyLimitProvider
{
    /// <summary>
    /// Zero light slots leaves exactly one concurrency slot in total.
    /// </summary>
    public int LightSlots() => 0;
}
