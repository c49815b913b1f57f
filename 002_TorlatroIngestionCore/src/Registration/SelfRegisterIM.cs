/*
 * Input for a tenant registering itself with an enrollment token; validation requires token, name,
 * webhook URL and nonce, while webhook token and key set may be omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Torlatro.Ingestion.Core.Registration;

public sealed class SelfRegisterIM
{
    [Required] public string EnrollmentToken { get; set; }
    [Required] public string Name            { get; set; }
    [Required] public string WebhookUrl      { get; set; }
    public string WebhookToken               { get; set; }
    public string JwkSet                     { get; set; }
    [Required] public string Nonce           { get; set; }
}
