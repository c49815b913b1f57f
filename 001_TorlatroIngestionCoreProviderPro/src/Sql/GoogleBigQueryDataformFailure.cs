namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// One failed scope of the BigQuery-side pass, kept structured so callers can grade
/// retryability and tell access problems apart from transient failures.
/// </summary>
public sealed record GoogleBigQueryDataformFailure(
    string Project,
    string Error,
    bool Transport,
    int? HttpStatus = null,
    bool Retryable = true,
    string? Repository = null,
    IReadOnlyList<string>? UnreachableLocations = null)
{
    /// <summary>True for permission loss (403) or a missing resource (404), false for any other failure.</summary>
    public bool IsAccessProblem => HttpStatus is 403 or 404;
}
