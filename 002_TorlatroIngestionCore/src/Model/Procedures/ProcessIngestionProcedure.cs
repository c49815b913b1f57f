/*
 * Parameters for di.p_API_Process_Ingestion. The ingestion id is wrapped in a JSON object and sent
 * as the single JSON parameter; an id of 42 gives {"Ingestion_Id":42}.
 */
using Torlatro.Ingestion.Core.Services;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Model.Procedures;

[Procedure("p_API_Process_Ingestion", "di")]
public sealed class ProcessIngestionProcedure(int ingestionId) {
    [Parameter("JSON")]
    public string InputJson { get; } = JsonConvert.SerializeObject(new {
        Ingestion_Id = ingestionId
    });
}
