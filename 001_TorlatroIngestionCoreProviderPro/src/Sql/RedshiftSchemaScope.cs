using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Rewrites Amazon Redshift system-discovery queries to return only the selected schemas.
/// Node queries are constrained at their system-schema exclusion filter, foreign-key queries
/// on both ends of the edge. When neither applies but the query reads schema columns, the
/// scope cannot prove its effect and fails closed.
/// </summary>
public static class RedshiftSchemaScope
{
    private const string Dialect = "Amazon Redshift";

    /// <summary>Node-matching anchor: the exclusion filter of the node extraction queries.</summary>
    private static readonly Regex SystemSchemaFilter = TenantPattern.Compile(
        @"(?<expr>\b[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)?)\s+NOT\s+IN\s*\((?=[^)]*'pg_auto_copy')[^)]*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Include - Edge - Include anchor: the foreign-key constraint filter.</summary>
    private static readonly Regex ForeignKeyFilter = TenantPattern.Compile(
        @"WHERE\s+tc\.constraint_type\s*=\s*'FOREIGN KEY'",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SchemaColumnReference = TenantPattern.Compile(
        @"schema_name|table_schema|routine_schema",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// An empty selection returns the query unchanged. Node filters and the foreign-key filter are
    /// rewritten in two passes, and the second pass runs on the first pass's output.
    /// </summary>
    public static string Inject(string query, IReadOnlyList<string> schemas)
    {
        if (schemas.Count == 0)
            return query;

        var list = string.Join(", ", schemas.Select(ToLiteral).Distinct(StringComparer.Ordinal));

        (string nodeQuery, int nodeApplied) = QualifiedSchemaScope.Inject(
            query,
            SystemSchemaFilter,
            m => $"({m.Value} AND LOWER({m.Groups["expr"].Value}) IN ({list}))");

        (string result, int edgeApplied) = QualifiedSchemaScope.Inject(
            nodeQuery,
            ForeignKeyFilter,
            m => $"{m.Value} AND LOWER(kcu.table_schema) IN ({list}) AND LOWER(rkcu.table_schema) IN ({list})");

        // Refusal applies only when neither anchor matched and the original query reads a schema
        // column.
        if (nodeApplied + edgeApplied == 0 && SchemaColumnReference.IsMatch(query))
            throw new SchemaScopeNotAppliedException(Dialect);

        return result;
    }

    private static string ToLiteral(string schema)
    {
        if (schema.Contains('\\'))
            throw new ArgumentException($"Schema name '{schema}' contains a backslash and cannot be used as a scan scope", nameof(schema));

        // Lowered to match the LOWER() comparisons; quotes are doubled, and a backslash is refused
        // before this line.
        return "'" + schema.ToLowerInvariant().Replace("'", "''") + "'";
    }
}
