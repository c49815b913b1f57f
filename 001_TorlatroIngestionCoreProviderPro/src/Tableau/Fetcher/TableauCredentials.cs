/*
 * TableauCredentials holds the site id, auth token and user id read from a successful sign-in.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class TableauCredentials
{
    public string? SiteId { get; init; }

    public string? Token { get; init; }

    public string? UserId { get; init; }
}
