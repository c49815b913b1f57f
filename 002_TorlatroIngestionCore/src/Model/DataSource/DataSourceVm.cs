/*
 * Detailed data-source view combining tenant identity, data-source type and version, scheduling,
 * connection and settings values, and the operator restart marker. Every member except
 * RegisteredAt is init-only.
 */
using Torlatro.Ingestion.Shared.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Model.DataSource;

public sealed class DataSourceVm
{
    public int                              DataSourceId            { get; init; }
    public int                              TenantId                { get; init; }
    public Guid                             TenantUuid              { get; init; }
    public string                           DataSourceKey           { get; init; }
    public string                           DataSourceTypeKey       { get; init; }
    /// <summary>
    /// The version is carried as both its numeric id and its string form; nothing here keeps the
    /// two consistent.
    /// </summary>
    public int                              DataSourceVersionId     { get; init; }
    public string                           DataSourceVersion       { get; init; }
    public Guid                             SourceUuid              { get; init; }
    /// <summary>
    /// The only settable member, so RegisteredAt can be changed after the object is built.
    /// </summary>
    public DateTime                         RegisteredAt            { get; set; }
    /// <summary>
    /// Held as a raw id rather than an enum, so callers must map the number themselves.
    /// </summary>
    public int                              DataSourceStateId       { get; init; }
    public string                           Schedule                { get; init; }
    /// <summary>
    /// Connection and Settings are loosely typed key/value maps, so each reader must cast the
    /// values it expects.
    /// </summary>
    public IReadOnlyDictionary<string, object>   Connection          { get; init; }
    public IReadOnlyDictionary<string, object>   Settings            { get; init; }
    public string                           Description             { get; init; }

    /// <summary>
    ///     Restart state for this data source. A non-null RestartRequestedAt is
    ///     an operator request.
    /// </summary>
    public DateTime?                        RestartRequestedAt          { get; init; }
    /// <summary>
    /// Set independently of RestartRequestedAt; nothing here requires the two to be filled
    /// together.
    /// </summary>
    public string                           RestartRequestedBy          { get; init; }
}
