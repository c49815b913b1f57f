/*
 * Read model for a connection, produced by ConnectionMapping.AsConnectionVM, with provider, type
 * and state carried as their EnumKey strings.
 */
using Torlatro.Ingestion.Core.Model.Meta;

using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Connection;

public sealed class ConnectionVm
{
    public Guid     Uuid                { get; init; }
    public string   Name                { get; init; }
    public int      TenantId            { get; init; }
    public Guid     TenantUuid          { get; init; }
    /// <summary>
    /// The only settable member, and the mapping never assigns it, so it is null unless set after
    /// projection.
    /// </summary>
    public string   Ident               { get; set; }
    public string   Provider            { get; init; }
    public string   ConnectionType      { get; init; }
    public string   ConnectionState     { get; init; }
    /// <summary>
    /// Copied as a raw string; nothing here parses or checks it.
    /// </summary>
    public string   DefinitionJson      { get; init; }
}
