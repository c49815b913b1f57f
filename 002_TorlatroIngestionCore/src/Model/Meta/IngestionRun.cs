/*
 * Tenant-owned record of one ingestion run: its UUID, optional data source, state, format,
 * serialized metadata, query, execution-log and property payloads, plus callback retry
 * bookkeeping. EF Core fills DataSource and IngestionState from DataSourceId and IngestionStateId
 * when they are loaded, and the two collections hold the run's events and log entries.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionRun : ITenantOwned
{
	[Column("Ingestion_Id")]
	public int IngestionId { get; set; }

	[Column("UUID")]
	public Guid Uuid { get; set; }

	/// <summary>
	/// Nullable, so a run can exist without a data source; the relationship is then optional, and
	/// DataSource is null for such a run despite its null! initializer.
	/// </summary>
	[Column("Data_Source_Id")]
	public int? DataSourceId { get; set; }

	[Column("Tenant_Id")]
	public int TenantId { get; set; }

	[Column("Ingestion_State_Id")]
	public int IngestionStateId { get; set; }

	[Column("Created_At")]
	public DateTime CreatedAt { get; set; }

	[Column("Format")]
	public string? Format { get; set; }

	[Column("Reference_Sid")]
	public int? ReferenceSid { get; set; }

	[Column("Metadata_Json")]
	public string? MetadataJson { get; set; }

	[Column("Queries_Xml")]
	public string? QueriesXml { get; set; }

	[Column("Execution_Log_Json")]
	public string? ExecutionLogJson { get; set; }

	[Column("Properties_JSON")]
	public string? PropertiesJson { get; set; }

	[Column("Correlation_Id")]
	public Guid? CorrelationId { get; set; }

	[Column("State_Changed_At")]
	public DateTime? StateChangedAt { get; set; }

	[Column("Callback_Next_Attempt_At")]
	public DateTime? CallbackNextAttemptAt { get; set; }

	/// <summary>
	/// Non-nullable counter that starts at 0 on a new instance, while the next-attempt time and
	/// last error are null by default.
	/// </summary>
	[Column("Callback_Attempts")]
	public int CallbackAttempts { get; set; }

	[Column("Callback_Last_Error")]
	public string? CallbackLastError { get; set; }

	public DataSource DataSource { get; set; } = null!;
	public CIngestionState IngestionState { get; set; } = null!;
	public ICollection<IngestionEvent> IngestionEvents { get; set; } = new HashSet<IngestionEvent>();

	public IEnumerable<IngestionLog> IngestionLogs { get; set; } = new HashSet<IngestionLog>();
}
