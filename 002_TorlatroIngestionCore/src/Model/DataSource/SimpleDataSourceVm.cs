/*
 * Minimal mutable data-source shape made of numeric ids and Guids, plus a nullable restart marker
 * whose non-null value records an operator restart request.
 */
using Newtonsoft.Json;

using System;

namespace Torlatro.Ingestion.Core.Model.DataSource;

public sealed class SimpleDataSourceVm
{
    public int      DataSourceId        { get; set; }
    public int      IngestionFormatId   { get; set; }
    public Guid     Guid                { get; set; }
    public Guid     TenantGuid          { get; set; }
    public int      TenantId            { get; set; }
    public int      WorkerId            { get; set; }
    public int      RuntimeTypeId       { get; set; }

    public DateTime? RestartRequestedAt { get; set; }
}
