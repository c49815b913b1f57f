/*
 * Builds the single JSON parameter for di.p_API_Register_Connection, wrapping one connection in a
 * one-element connections array.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Services;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Model.Procedures;

[Procedure("p_API_Register_Connection", "di")]
public sealed class RegisterConnectionProcedure {
    [Parameter("JSON")]
    public string InputJson { get; }

    public RegisterConnectionProcedure(Guid tenantUuid, Guid uuid, string name, string type, string provider, string state, string definition) {
        // The anonymous property names become the JSON keys sent to the procedure, so renaming one
        // changes what the procedure receives.
        InputJson = JsonConvert.SerializeObject(new {
            connections = new[] {
                new {
                    tenant_uuid   = tenantUuid,
                    uuid          = uuid,
                    name          = name,
                    state         = state,
                    provider_code = provider,
                    type          = type,
                    definition    = JsonConvert.DeserializeObject<IReadOnlyDictionary<string, object>>(definition)
                }
            }
        }, Formatting.Indented);
    }
}
