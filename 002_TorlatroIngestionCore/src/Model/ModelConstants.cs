/*
 * Holds three internal schema name constants: di, sec and ev.
 */
namespace Torlatro.Ingestion.Core.Model;

internal static class ModelConstants
{
    public const string DataIntegrationSchema = "di";
    public const string SecuritySchema = "sec";
    public const string EventsSchema = "ev";
}
