/*
 * Builds the JSON parameter for di.p_API_Register_Tenant as a one-element tenants array from the
 * primary-constructor arguments.
 */
using System;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Enums;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Model.Procedures;

[Procedure("p_API_Register_Tenant", "di")]
public sealed class RegisterTenantProcedure(Guid uuid, string ident, TenantStateEnum state, string? webhookUrl = null, string? webhookToken = null, int? versionId = null){
    [Parameter("JSON")]
    public string InputJson { get; } = JsonConvert.SerializeObject(new {
        tenants = new[] {
            new {
                // Webhook fields are sent as empty strings when absent, while a missing versionId
                // stays JSON null. The state is sent as state.Name.
                uuid = uuid,
                ident = ident,
                webhook_url = webhookUrl ?? string.Empty,
                webhook_token = webhookToken ?? string.Empty,
                state = state.Name,
                version_id = versionId
            }
        }
    }, Formatting.Indented);
}
