using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// The type of a lakehouse table, as the Fabric tables API sends it.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum DatasetType
{
    Managed,
    External
}
