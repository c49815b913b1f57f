/*
 * Lookup entity for a connection type: an id, the EnumKey naming the type, and the connections of
 * that type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CConnectionType 
{
    [Column("Connection_Type_Id")]
    public int ConnectionTypeId { get; set; }

    [Column("Enum_Key")]
    public string EnumKey { get; set; } = null!;

    /// <summary>
    /// Starts empty. EF populates it only when connections are loaded with their type.
    /// </summary>
    public ICollection<Connection> Connections { get; set; } = new HashSet<Connection>();
}
