/*
 * Immutable record of four optional strings and a Parsed flag; Empty has all strings null and
 * Parsed false.
 */
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

internal sealed record SodaDefinition(string? Qualifier, string? Column, string? ReferenceDataset, string? ReferenceColumn, bool Parsed)
{
    public static readonly SodaDefinition Empty = new(null, null, null, null, false);
}
