/*
 * Declares obtaining a new version, either as its id or as a full MetaVersion.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Services;

public interface IVersionService
{
    Task<int> GetNewVersionId();
    Task<MetaVersion> GetNewVersion();
}
