/*
 * Holds optional settings for the older Databricks provider. Nullable values let an option that
 * was never set be told apart from one set explicitly to false or zero.
 */
using System.Collections.Generic;

using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;

using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

public sealed class DatabricksOldProviderSettings : ISetting<DatabricksOldProviderSettings>
{
    /// <summary>
    /// Default HTTP and external link timeouts in seconds: 300 is five minutes and 600 is ten.
    /// </summary>
    public const int DefaultHttpTimeoutInSeconds = 300;

    public const int DefaultExternalLinkTimeoutInSeconds = 600;

    public static DatabricksOldProviderSettings Default { get; } = new();

    /// <summary>
    /// Catalog and schema filters start as empty collections rather than null.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> CatalogNames { get; init; } = [];

    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> SchemaNames { get; init; } = [];

    public string WarehouseId { get; set; }

    /// <summary>
    /// Table and column lineage can each be switched on separately for request-based and for
    /// statement-based loading.
    /// </summary>
    public bool? LoadTableLineageViaRequests { get; set; }

    public bool? LoadTableLineageViaStatements { get; set; }

    public string TableLineageStatement { get; set; }

    public bool? LoadColumnLineageViaRequests { get; set; }

    public bool? LoadColumnLineageViaStatements { get; set; }

    public string ColumnLineageStatement { get; set; }

    public bool? LoadVolumeLineageViaRequests { get; set; }

    public int? SqlStatementWaitInSeconds { get; set; }

    public int? HttpTimeoutInSeconds { get; set; }

    public int? SqlStatementMaxTries { get; set; }

    public int? ExternalLinkTimeoutInSeconds { get; set; }

    public bool? UseArrowStream { get; set; }
}
