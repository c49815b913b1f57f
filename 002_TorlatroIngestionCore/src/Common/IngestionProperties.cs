/*
 * Holds a fixed JSON properties string that sets IsRestart to true.
 */
namespace Torlatro.Ingestion.Core.Common;

public static class IngestionProperties
{
    public const string Restart = @"{""IsRestart"":true}";
}
