/*
 * Provider shape whose EnumKey is declared required, so every object initializer must set it.
 */
namespace Torlatro.Ingestion.Core.Model.Connection;

public class ProviderVM
{
    public int      ProviderId          { get; set; }
    public required string  EnumKey     { get; set; }
    public int      IngestionTypeId     { get; set; }
}
