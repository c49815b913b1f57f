/*
 * Shapes for paged GraphQL connection results: a list of nodes plus a flag for further pages. The
 * CsvHelper Name attributes bind each property to its lower-case header name.
 */
using System.Diagnostics.CodeAnalysis;
using CsvHelper.Configuration.Attributes;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

#region queries

#region connection commons

public sealed class PageInfo
{
    [Name("hasNextPage")]
    public bool HasNextPage { get; set; }
}

public sealed class HasId
{
    [Name("id")]
    public string? Id { get; set; }
}

#endregion

public sealed class WithNodes<T>
{
    [Name("nodes")]
    public List<T>? Nodes { get; set; }

    [Name("pageInfo")]
    public PageInfo? PageInfo { get; set; }
}
#endregion
