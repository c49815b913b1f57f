/*
 * Two data access flags from the model JSON; plain bools read as false when a key is absent.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;

public sealed class DataAccessOptions
{
    [JsonProperty("legacyRedirects")]
    public bool LegacyRedirects { get; set; }

    [JsonProperty("returnErrorValuesAsNull")]
    public bool ReturnErrorValuesAsNull { get; set; }
}
