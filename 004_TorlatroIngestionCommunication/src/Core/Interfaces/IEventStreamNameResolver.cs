/*
 * Resolves one stream name string into another stream name string.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public interface IEventStreamNameResolver
{
    string Get(string streamName);
}
