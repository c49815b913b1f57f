namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
///     Supplies the light-lane slot count for a concurrent consumer.
/// </summary>
public interface IConcurrencyLimitProvider
{
    /// <summary>
    ///     Current allowed light-lane concurrency.
    /// </summary>
    /// <returns>Maximum number of light-cost handler invocations allowed at once.</returns>
    int LightSlots();
}
