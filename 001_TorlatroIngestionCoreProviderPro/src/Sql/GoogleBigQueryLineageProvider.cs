using System;
using System.Collections.Generic;
using Grpc.Core;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
///     A project outside the collection scope: how many links to it were dropped and whether it was scanned.
/// </summary>
public sealed record GoogleBigQueryLineageForeignProject(string Project, int DroppedLinks, bool Scanned);

/// <summary>
///     The collection scope the lineage collection runs against. <see cref="Everything" /> collects every link.
/// </summary>
public sealed record GoogleBigQueryLineageScope(
    bool All,
    IReadOnlySet<string> TablePrefixes,
    IReadOnlySet<string> ColumnProjects)
{
    /// <summary>Collect every link in the account.</summary>
    public static GoogleBigQueryLineageScope Everything { get; } = new(
        true,
        new HashSet<string>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal));

    /// <summary>True when there is nothing in scope and the collection should be skipped.</summary>
    public bool IsEmpty => !All && TablePrefixes.Count == 0 && ColumnProjects.Count == 0;

    /// <summary>
    ///     Whether the gRPC status code itself is worth retrying.
    /// </summary>
    public static bool IsTransient(StatusCode status) => status is
        StatusCode.Unknown or StatusCode.DeadlineExceeded or StatusCode.ResourceExhausted
            or StatusCode.Aborted or StatusCode.Unavailable or StatusCode.Internal;
}

/// <summary>
///     Tells a refusal answered by the remote service from one raised on the client side or by a middlebox.
/// </summary>
internal static class LineageRpcFailure
{
    /// <summary>
    ///     An answer from a middlebox (such as a proxy) in place of the service's gateway, recognised by its detail text.
    /// </summary>
    public static bool IsMiddleboxAnswer(RpcException e)
        => e.Status.Detail is { } detail
           && (detail.StartsWith("Bad gRPC response.", StringComparison.Ordinal)
               || detail.Contains("protocol downgraded to HTTP/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    ///     Errors raised on the client side: the status carries a <c>DebugException</c>, or the answer came from a
    ///     middlebox.
    /// </summary>
    public static bool IsClientSide(RpcException e) => e.Status.DebugException != null || IsMiddleboxAnswer(e);

    /// <summary>
    ///     The code as the caller should act on it. A middlebox answer is treated as Internal, which
    ///     <see cref="GoogleBigQueryLineageScope.IsTransient" /> considers retryable.
    /// </summary>
    public static StatusCode EffectiveStatus(RpcException e)
        => IsMiddleboxAnswer(e) ? StatusCode.Internal : e.StatusCode;
}

/// <summary>
///     Progress of a lineage collection while it is in flight.
/// </summary>
public sealed record GoogleBigQueryLineageProgress(
    int Probed,
    int Entities,
    int EdgesSoFar,
    int QuotaBackoffs,
    TimeSpan Elapsed);

/// <summary>
///     Edge rows collected from Dataform dependencies, plus the counts for the evidence log.
///     <see cref="UnscannedDependencies" /> counts dependencies whose own contents could not be listed.
/// </summary>
public sealed record GoogleBigQueryDataformEdges(
    List<object[]> Rows,
    int Models,
    int UnscannedTargets,
    int Dependencies,
    int UnscannedDependencies)
{
    /// <summary>
    /// Set only through an object initializer, so it stays zero unless a caller assigns it. It is
    /// left out of the positional constructor and Deconstruct, yet record equality and ToString
    /// still include it. Rows is a mutable list compared by reference, so two instances with equal
    /// contents are unequal unless they share the same list.
    /// </summary>
    public int SecondTargets { get; init; }
}
