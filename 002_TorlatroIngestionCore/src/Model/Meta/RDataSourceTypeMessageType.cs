/*
 * Link between a data source type and a message type that also carries a processing order.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RDataSourceTypeMessageType
{
    [Column("Data_Source_Type_Id")]
    public int DataSourceTypeId { get; set; }

    [Column("Message_Type_Id")]
    public int MessageTypeId { get; set; }

    /// <summary>
    /// Defaults to 0, so links saved without an order all share the same value.
    /// </summary>
    [Column("Processing_Order")]
    public int ProcessingOrder { get; set; } = 0;

    public CDataSourceType DataSourceType { get; set; } = null!;

    public CMessageType MessageType { get; set; } = null!;
}
