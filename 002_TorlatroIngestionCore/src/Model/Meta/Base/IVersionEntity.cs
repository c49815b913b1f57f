/*
 * Gives an entity created and updated version ids and a nullable deleted version id.
 */
namespace Torlatro.Ingestion.Core.Model.Meta.Base;

public interface IVersionEntity
{
    public int CreatedVersionId { get; set; }
    public int UpdatedVersionId { get; set; }
    public int? DeletedVersionId { get; set; }
}
