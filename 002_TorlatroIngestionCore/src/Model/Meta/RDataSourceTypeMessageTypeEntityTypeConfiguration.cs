/*
 * Maps RDataSourceTypeMessageType to di.R_Data_Source_Type_Message_Type keyed by both ids, with
 * required relationships to the data source type and the message type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class RDataSourceTypeMessageTypeEntityTypeConfiguration : IEntityTypeConfiguration<RDataSourceTypeMessageType>
{
   public void Configure(EntityTypeBuilder<RDataSourceTypeMessageType> builder)
   {
      // The composite key allows only one row, and so one ProcessingOrder, for each pair of data
      // source type and message type.
      builder
         .ToTable("R_Data_Source_Type_Message_Type", "di")
         .HasKey(e => new
         {
            e.DataSourceTypeId,
            e.MessageTypeId,
         });

      builder.HasOne( e => e.DataSourceType )
         .WithMany( e => e.DataSourceTypeMessageTypes)
         .HasForeignKey( e => e.DataSourceTypeId );

      builder.HasOne( e => e.MessageType )
         .WithMany( e => e.DataSourceTypeMessageTypes )
         .HasForeignKey( e => e.MessageTypeId );

   }
}
