/*
 * Per-item options: a required name, a scan flag and a get-definition flag.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public class ItemsSettings
{
    public required string Name { get; init; }
    public bool Scan { get; init; }
    public bool GetDefinition { get; init; }
}
