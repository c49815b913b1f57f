/*
 * Defines the delta node (1) and delta edge (2) store types, both flagged as public stores; the
 * constructor is public, so further instances can be created outside this class.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class IngestionsStoreTypeEnum : SmartEnum<IngestionsStoreTypeEnum>
{
    public static readonly IngestionsStoreTypeEnum DeltaNodeStore = new(1, "delta_node_store", true);
    public static readonly IngestionsStoreTypeEnum DeltaEdgeStore = new(2, "delta_edge_store", true);

    public bool IsPublicStore { get; }

    public IngestionsStoreTypeEnum(int value, string name, bool isPublicStore) : base(name,
        value) => IsPublicStore = isPublicStore;
}
