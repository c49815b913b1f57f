/*
 * Input for a tenant; validation requires name and webhook URL, while VersionId may be null and
 * Override defaults to false.
 */
using System.ComponentModel.DataAnnotations;

namespace Torlatro.Ingestion.Core.Registration;

public sealed class TenantIM
{
    [Required] public string Name       { get; set; }
    [Required] public string WebhookUrl { get; set; }
    public string WebhookToken          { get; set; }
    public string JwkSet                { get; set; }
    public int? VersionId               { get; set; }
    public bool Override                { get; set; }
}
