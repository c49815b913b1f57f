/*
 * Builds Snowflake option lists: database names become expandable options, and schema names become
 * leaf options whose value is database-qualified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

internal static class SnowflakeOptionSources
{
    public const string Databases = "snowflake.databases";
    public const string Schemas = "snowflake.schemas";
    public const string DatabaseParameter = "database";

    public const string ShowDatabasesSql = "SHOW DATABASES";

    public static string ShowSchemasSql(string database)
        => $"SHOW SCHEMAS IN DATABASE \"{database.Replace("\"", "\"\"")}\"";

    public const string NameColumn = "name";

    private const string InformationSchema = "INFORMATION_SCHEMA";

    public static readonly IReadOnlyCollection<string> All = [Databases, Schemas];

    public static IReadOnlyList<ProviderOption> ToDatabaseOptions(IEnumerable<string> names)
        => names
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new ProviderOption { Value = name, Label = name, HasChildren = true })
            .ToList();

    public static IReadOnlyList<ProviderOption> ToSchemaOptions(string database, IEnumerable<string> names)
        => names
            .Where(name => !string.Equals(name, InformationSchema, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new ProviderOption { Value = $"{database}.{name}", Label = name, HasChildren = false })
            .ToList();
}
