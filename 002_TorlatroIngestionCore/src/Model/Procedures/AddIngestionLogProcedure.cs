/*
 * Parameter set for the di.p_CORE_Ingestion_Log_Internal stored procedure. Each init-only property
 * is passed under the name in its Parameter attribute.
 */
using System;
using Torlatro.Ingestion.Core.Services;

namespace Torlatro.Ingestion.Core.Model.Procedures;

[Procedure("p_CORE_Ingestion_Log_Internal", "di")]
public sealed class AddIngestionLogProcedure {
    [Parameter("Ingestion_Id")]
    public int IngestionId { get; init; }

    [Parameter("Created")]
    public DateTime Created { get; init; }

    [Parameter("Severity")]
    public int Severity { get; init; }

    /// <summary>
    /// The required keyword forces callers to set Message when building the object. Tag is optional
    /// and defaults to an empty string, not null.
    /// </summary>
    [Parameter("Message")]
    public required string Message { get; init; }

    [Parameter("Tag")]
    public string Tag { get; init; } = string.Empty;
}
