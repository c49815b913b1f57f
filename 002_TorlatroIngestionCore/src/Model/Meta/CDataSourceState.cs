/*
 * Lookup entity for a data source state: an id, the EnumKey naming the state, and the data sources
 * in that state.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CDataSourceState 
{
    [Column("Data_Source_State_Id")]
    public int DataSourceStateId { get; set; }

    [Column("Enum_Key")]
    public string EnumKey { get; set; } = null!;

    /// <summary>
    /// Starts empty. EF populates it only when data sources are loaded with their state.
    /// </summary>
    public ICollection<DataSource> DataSources { get; set; } = new HashSet<DataSource>();
}
