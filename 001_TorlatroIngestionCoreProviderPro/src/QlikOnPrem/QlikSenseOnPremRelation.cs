/*
 * Relation names: HasDataSource uses only the core_ prefix, while the two field-usage relations
 * carry the core_qlik_sense_enterprise_ prefix.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public static class QlikSenseOnPremRelation
{
    public const string HasDataSource = "core_hasDataSource";
    public const string FieldUsedInSheet = "core_qlik_sense_enterprise_field_used_in_sheet";
    public const string FieldUsedInChart = "core_qlik_sense_enterprise_field_used_in_chart";
}
