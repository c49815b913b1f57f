/*
 * Plain holder pairing a resource's type and id with its space.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class Item
{
    public string? ResourceType { get; set; }
    public string? ResourceId { get; set; }
    public string? SpaceId { get; set; }
}
