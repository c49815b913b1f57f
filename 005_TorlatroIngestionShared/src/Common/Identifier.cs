/*
 * Pairs a Guid with a string identifier in one value record that can be used wherever a Guid or a
 * string is expected, or split into both parts by deconstruction.
 */
namespace Torlatro.Ingestion.Shared.Common;

public record Identifier
{
   /// <summary>
   /// Id of the resource.
   /// </summary>
   public Guid Guid { get; init; }

   /// <summary>
   /// Identifier of the resource.
   /// </summary>
   public string Ident { get; init; }

   public Identifier(Guid Guid, string Ident)
   {
      this.Guid = Guid;
      this.Ident = Ident;
   }

   public static implicit operator Guid(Identifier identifier) => identifier.Guid;

   public static implicit operator string(Identifier identifier) => identifier.Ident;

   public void Deconstruct(out Guid Guid, out string Ident)
   {
      Guid = this.Guid;
      Ident = this.Ident;
   }
}
