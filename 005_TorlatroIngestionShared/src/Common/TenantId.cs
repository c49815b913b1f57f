/*
 * Tenant-typed Identifier with the same Guid and Ident pair and deconstruction.
 */
namespace Torlatro.Ingestion.Shared.Common;

public sealed record TenantId : Identifier
{
   public TenantId(Guid Guid, string Ident) : base(Guid, Ident)
   {
   }
   
   public void Deconstruct(out Guid Guid, out string Ident)
   {
      Guid = this.Guid;
      Ident = this.Ident;
   }
}
