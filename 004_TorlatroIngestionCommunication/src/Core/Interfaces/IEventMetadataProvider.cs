/*
 * Supplies EventMetadata through Get; HasMetadata reports whether any is available.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public interface IEventMetadataProvider
{
    bool HasMetadata { get; }
    EventMetadata Get();
}
