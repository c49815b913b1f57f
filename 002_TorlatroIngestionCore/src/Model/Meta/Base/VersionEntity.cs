/*
 * Base class for entities that record version ids for creation, last update and deletion; only the
 * deletion id may be null.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta.Base;

public class VersionEntity : IVersionEntity
{
    [Column("Created_Version_Id")]
    public int CreatedVersionId { get; set; }

    [Column("Updated_Version_Id")]
    public int UpdatedVersionId { get; set; }

    [Column("Deleted_Version_Id")]
    public int? DeletedVersionId { get; set; }
}
