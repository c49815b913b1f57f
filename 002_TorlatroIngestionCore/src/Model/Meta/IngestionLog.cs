/*
 * Tenant-owned log entry of one ingestion run, carrying a severity, tag and message, with the run
 * reached through IngestionId and the Ingestion navigation.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionLog : ITenantOwned
{
	[Column("Ingestion_Log_Id")]
	public int IngestionLogId { get; set; }

	[Column("Ingestion_Id")]
	public int IngestionId { get; set; }

	[Column("Tenant_Id")]
	public int TenantId { get; set; }

	/// <summary>
	/// The property is named Timestamp but the column is Created.
	/// </summary>
	[Column("Created")]
	public DateTime Timestamp { get; set; }

	[Column("Severity")]
	public int Severity { get; set; }

	[Column("Tag")]
	public string Tag { get; set; } = string.Empty;

	[Column("Message")]
	public string Message { get; set; } = string.Empty;

	public IngestionRun Ingestion { get; set; } = null!;
}
