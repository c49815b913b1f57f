/*
 * Relation type names prefixed core_qlik_: one for a connection being created and one for use in a
 * sheet.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

public static class QlikRelation
{
    public const string CreatesConnection = "core_qlik_creates_connection";
    public const string UsedInSheet = "core_qlik_used_in_sheet";
}
