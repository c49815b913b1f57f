/*
 * Exposes Entity Framework Core sets for the meta configuration entities, including the link set
 * between data source versions and message versions, plus an async save that takes a cancellation
 * token.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Metadata;

public interface IMetaConfigurationContext
{
    DbSet<CProvider> Providers { get; }
    DbSet<CBaseType> BaseTypes { get; }
    DbSet<CMessageFormat> MessageFormats { get; }
    DbSet<CMessageType> MessageTypes { get; }
    DbSet<CMessageVersion> MessageVersions { get; }
    DbSet<CDataSourceType> DataSourceTypes { get; }
    DbSet<CDataSourceVersion> DataSourceVersions { get; }
    DbSet<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions { get; }
    Task SaveChangesAsync(CancellationToken ct);
}
