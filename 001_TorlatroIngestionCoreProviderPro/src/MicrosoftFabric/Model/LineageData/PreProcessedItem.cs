namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// The lineage item a lineage node flows into, kept until its data is read.
/// </summary>
public sealed record PreProcessedItem(LineageItem Item);
