/*
 * Holds one optional correlation id per instance: Set ignores Guid.Empty and otherwise overwrites,
 * while GetOrCreate returns the held id or first stores a new random one.
 */
namespace Torlatro.Ingestion.Shared.Common;

public sealed class IngestionCorrelationContext : IIngestionCorrelationContext
{
   private Guid? _correlationId;

   public Guid? Current => _correlationId;

   public bool HasValue => _correlationId != null;

   public void Set(Guid correlationId)
   {
      if (correlationId == Guid.Empty)
      {
         return;
      }

      _correlationId = correlationId;
   }

   public Guid GetOrCreate()
   {
      _correlationId ??= Guid.NewGuid();
      return _correlationId.Value;
   }
}
