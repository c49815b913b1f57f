namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// The item types, as the Fabric admin items API sends them, whose lineage is read.
/// </summary>
public static class MicrosoftFabricLineageItemType
{
    public const string LineageTable = "Lakehouse";
    public const string SqlEndpoint = "SQLEndpoint";
    // An Azure Synapse data warehouse mounted in Fabric; the API types it "MirroredWarehouse".
    public const string MountedWarehouse = "MirroredWarehouse";
}
