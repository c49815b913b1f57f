using System;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Model.DataSource;

/// <summary>
/// Projection used for scheduling decisions; Schedule is carried as a raw string and is not parsed
/// or validated here.
/// </summary>
public class SchedulingDataSourceVm
{
    public Guid                 Uuid                { get; set; }
    public string               Schedule            { get; set; }
    public string               Name                { get; set; }
    public string               Identifier          { get; set; }
    public DataSourceStateEnum  DataSourceStateEnum { get; set; }
    public ConnectionTypeEnum   ConnectionTypeEnum  { get; set; }

    /// <summary>
    ///     Created_At of the most recent ingestion run for this data source,
    ///     if any run exists. Distinct from the Restart_Requested_At marker.
    /// </summary>
    public DateTime?            LastRunCreatedAt    { get; set; }
}
