/*
 * Row of the di.Version table: a version id and the time it was created.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class MetaVersion
{
	[Column("Version_Id")]
	public int VersionId { get; set; }

	[Column("Created_At")]
	public DateTime Created { get; set; }
}
