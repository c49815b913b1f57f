/*
 * Lookup entity for a connection state: an id, the EnumKey naming the state, and the connections
 * in that state.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CConnectionState 
{
    [Column("Connection_State_Id")]
    public int ConnectionStateId { get; set; }

    [Column("Enum_Key")]
    public string EnumKey { get; set; } = null!;

    /// <summary>
    /// Starts empty. EF populates it only when connections are loaded with their state.
    /// </summary>
    public ICollection<Connection> Connections { get; set; } = new HashSet<Connection>();
}
