/*
 * A fixed GUID string and the name DataMashup, the same values PowerBiTemplateConstants holds.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public static class MicrosoftFabricTemplateConstants
{
    public const string PowerBiTemplateSourceUuid = "782E1AE8-EE06-4CFB-9C6A-E1403CF1C0A6";
    public const string DataMashup = "DataMashup";
}
