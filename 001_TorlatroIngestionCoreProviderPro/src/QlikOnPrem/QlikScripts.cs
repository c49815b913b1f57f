/*
 * Immutable positional record structs with value equality that carry connection, database, schema,
 * table and path strings; each nullable member may be left empty by whatever builds them.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem
{
    public readonly record struct QlikScriptTableSource(
        string? ConnectionName,
        string? Database,
        string? Schema,
        string? SourceTable);

    /// <summary>
    /// Unlike QlikScriptTableSource, ConnectionName and Table are non-nullable here, so a value
    /// always names both.
    /// </summary>
    public readonly record struct QlikScriptSqlSource(
        string ConnectionName,
        string? Database,
        string? Schema,
        string Table);

    public readonly record struct QlikScriptFileSource(
        string? ConnectionName,
        string Path);
    public readonly record struct QlikScriptStoreTarget(
        string TableName,
        string Path);

    public readonly record struct QlikScriptResidentLoad(
        string Table,
        string ResidentTable);
}
