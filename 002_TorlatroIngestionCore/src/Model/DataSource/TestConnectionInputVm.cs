using System.ComponentModel.DataAnnotations;

namespace Torlatro.Ingestion.Core.Model.DataSource;

/// <summary>
///     Payload for the live data-source connection test. DefinitionJson is the
///     RAW dataSource.json content (same files used for deployment); the
///     backend filters out the UI-only element configs before testing.
/// </summary>
public sealed class TestConnectionInputVm
{
    /// <summary>
    /// Both fields are required, so model validation rejects the request before any test runs if
    /// either is null.
    /// </summary>
    [Required]
    public string DefinitionJson    { get; init; }

    [Required]
    public string ProviderEnumKey   { get; init; }
}
