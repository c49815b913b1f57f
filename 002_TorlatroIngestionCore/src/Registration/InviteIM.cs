/*
 * Holds optional invite settings: lifetime in minutes, description and expected name.
 */
namespace Torlatro.Ingestion.Core.Registration;

public sealed class InviteIM
{
    public int? TtlMinutes    { get; set; }
    public string Description { get; set; }
    public string ExpectedName {get;set;}
}
