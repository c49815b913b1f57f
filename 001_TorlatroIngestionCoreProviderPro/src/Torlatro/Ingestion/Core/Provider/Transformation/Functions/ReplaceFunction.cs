/*
 * Rewrites a query by replacing every occurrence of a resolved target with a resolved source
 * value. Both keys resolve through the value reader and fall back to their own text; the source
 * then passes through the source functions in order.
 */
using System;
using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Transformation.Functions;

public sealed class ReplaceFunction : IQueryTransformation
{
    private const string DatabaseLiteralTarget = "__##DATABASE##__";
    private const string DatabaseSource = "query.Database";

    public string Source { get; init; } = string.Empty;

    public string Target { get; init; } = string.Empty;

    public ISourceFunction[] SourceFunctions { get; init; } = [];

    public string Handle(string query, TransformationValueReader valueReader)
    {
        var source = GetValue(Source, valueReader);
        var target = GetValue(Target, valueReader);

        // Each function receives the previous one's output; an empty array leaves the source
        // unchanged.
        var sourceValue = SourceFunctions.Aggregate(source, (current, sourceFunction) => sourceFunction.Handle(current));

        // Quotes are doubled after any source functions have run, since a function chain
        // could reshape the value after escaping; e.g. O'Brien becomes O''Brien.
        if (string.Equals(Source, DatabaseSource, StringComparison.OrdinalIgnoreCase)
            && Target == DatabaseLiteralTarget)
        {
            sourceValue = sourceValue.Replace("'", "''");
        }
        // The target must resolve to a non-empty string, since string.Replace throws on an empty
        // old value.
        return query.Replace(target, sourceValue);
    }

    private static string GetValue(string key, TransformationValueReader valueReader)
        => valueReader.Get(key) ?? key;
}
