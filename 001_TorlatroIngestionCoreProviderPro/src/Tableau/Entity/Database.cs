/*
 * Database holds connection details of a Tableau database and flattens them into one row for
 * output.
 */
using System.Diagnostics.CodeAnalysis;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;

public sealed class Database : IRowable
{
    /// <summary>
    /// The key is the entity's short name and the raw Id joined by a dot; the raw Id also goes last
    /// in the row.
    /// </summary>
    public string UniqueId => $"{TableauEntityKey.Database.ShortName}.{Id}";

    public string? Id { get; set; }

    public string? Luid { get; set; }

    public string? Name { get; set; }

    public string? ConnectionType { get; set; }

    public bool? IsEmbedded { get; set; }

    public string? Description { get; set; }

    public string? HostName { get; set; }

    public string? Port { get; set; }

    public string? Service { get; set; }

    public string? Provider { get; set; }

    public string? FileExtension { get; set; }

    public string? MimeType { get; set; }

    public string? FileId { get; set; }

    public string? RequestUrl { get; set; }

    public string? FilePath { get; set; }

    public string? ConnectorUrl { get; set; }

    /// <summary>
    /// Columns come out in a fixed order that readers of the output depend on, so adding or moving
    /// a property here shifts every later column. IsEmbedded is written as false when it is null,
    /// so that column never holds null.
    /// </summary>
    public object?[] ToRow()
    {
        return
        [
            UniqueId,
            Luid,
            Name,
            ConnectionType,
            IsEmbedded ?? false,
            Description,
            HostName,
            Port,
            Service,
            Provider,
            FileExtension,
            MimeType,
            FileId,
            RequestUrl,
            FilePath,
            ConnectorUrl,
            Id
        ];
    }
}
