/*
 * Builds the JSON body of a SQL statement execution request for a warehouse, with fixed values for
 * disposition and wait behaviour and optional named parameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

/// <summary>
/// SQL statement execution request body. <see cref="Format"/> is omitted when null.
/// </summary>
internal class DatabricksOldStatementBody
{
    public DatabricksOldStatementBody(string warehouseId, string catalog, string statement, Dictionary<string, string> parameters = null)
    {
        WarehouseId = warehouseId;
        Catalog = catalog;
        Statement = statement;
        // Every body asks for EXTERNAL_LINKS results, waits up to 50 seconds and uses CONTINUE
        // when that wait runs out. Callers can still change these values through the setters.
        Disposition = "EXTERNAL_LINKS";
        WaitTimeout = "50s";
        OnWaitTimeout = "CONTINUE";
        // A null or empty dictionary leaves Parameters null. Otherwise each entry becomes one
        // parameter, so {"id": "7"} yields Name id and Value 7.
        Parameters = parameters != null && parameters.Any() ? parameters.Select(o => new DatabricksOldStatementBodyParameter()
        {
            Name = o.Key,
            Value = o.Value
        }).ToList() : null;
    }

    [JsonPropertyName("warehouse_id")]
    public string WarehouseId { get; set; }

    [JsonPropertyName("catalog")]
    public string Catalog { get; set; }

    [JsonPropertyName("statement")]
    public string Statement { get; set; }

    [JsonPropertyName("disposition")]
    public string Disposition { get; set; }

    [JsonPropertyName("wait_timeout")]
    public string WaitTimeout { get; set; }

    [JsonPropertyName("on_wait_timeout")]
    public string OnWaitTimeout { get; set; }

    [JsonPropertyName("format")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Format { get; set; }

    [JsonPropertyName("parameters")]
    public IReadOnlyCollection<DatabricksOldStatementBodyParameter> Parameters { get; set; }
}

/// <summary>
/// Name and Value carry no JsonPropertyName, so their JSON names follow the serializer's settings.
/// </summary>
internal class DatabricksOldStatementBodyParameter
{
    public string Name { get; set; }
    public string Value { get; set; }
}
