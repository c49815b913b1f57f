/*
 * Space record that flattens into a row and is keyed by its Id.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class Space : IRowable
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? OwnerId { get; set; }

    /// <summary>
    /// The null-forgiving operator only silences the warning. A null Id still yields a null key.
    /// </summary>
    public string UniqueId => Id!;

    public object[] ToRow() => [
        Id, Name, Description, Type, CreatedAt, UpdatedAt, OwnerId
    ];
}
