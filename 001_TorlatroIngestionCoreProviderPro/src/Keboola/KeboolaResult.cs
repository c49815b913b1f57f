/*
 * String keys, each prefixed core_keboola_, one for each of ten kinds of Keboola result: members,
 * projects, users, branches, buckets, tables, components, versions, jobs and lineage.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Keboola;

internal static class KeboolaResult
{
    public const string Member = "core_keboola_member";
    public const string Project = "core_keboola_project";
    public const string User = "core_keboola_user";
    public const string Branch = "core_keboola_branch";
    public const string Bucket = "core_keboola_bucket";
    public const string Table = "core_keboola_table";
    public const string Component = "core_keboola_component";
    public const string Version = "core_keboola_version";
    public const string Job = "core_keboola_job";
    public const string Lineage = "core_keboola_lineage";
}
