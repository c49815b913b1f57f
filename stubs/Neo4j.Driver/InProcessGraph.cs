// Stand-in for a Neo4j server: one graph per host and database, held in the process. It runs two statement
// forms: CREATE (v:Label {key: value, ...}), ... and MATCH (v[:Label]) RETURN v.key [AS alias], ...
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Neo4j.Driver;

internal sealed partial class InProcessGraph
{
    private static readonly ConcurrentDictionary<string, InProcessGraph> Graphs = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<(string Label, Dictionary<string, object> Properties)> _nodes = [];

    public static InProcessGraph For(string host, string database) => Graphs.GetOrAdd($"{host}/{database}", _ => new InProcessGraph());

    public (string[] Keys, IReadOnlyList<IRecord> Records) Run(string query)
    {
        var create = CreateStatement().Match(query);
        if (create.Success)
        {
            // Node patterns with no label or with several labels, and any relationship between
            // nodes, are skipped without error, where Neo4j would create them.
            lock (_nodes)
                foreach (Match node in NodePattern().Matches(create.Groups[1].Value))
                    _nodes.Add((node.Groups["label"].Value, ParseProperties(node.Groups["props"].Value)));
            return ([], []);
        }

        var match = MatchStatement().Match(query);
        // Any other statement throws NotSupportedException here, where Neo4j would run it or
        // report a syntax error as a client exception.
        if (!match.Success)
            throw new NotSupportedException("The in-process graph runs only CREATE (v:Label {...}) and MATCH (v:Label) RETURN v.key, ...");

        var variable = match.Groups["var"].Value;
        var label = match.Groups["label"].Value;
        var columns = match.Groups["ret"].Value.Split(',').Select(item =>
        {
            var column = ReturnItem().Match(item.Trim());
            if (!column.Success || column.Groups["var"].Value != variable)
                throw new NotSupportedException($"Unsupported RETURN item: {item.Trim()}");
            var key = column.Groups["key"].Value;
            return (Key: key, Alias: column.Groups["alias"].Success ? column.Groups["alias"].Value : $"{variable}.{key}");
        }).ToList();

        lock (_nodes)
            return ([.. columns.Select(c => c.Alias)], _nodes.Where(n => label.Length == 0 || n.Label == label)
                .Select(n => (IRecord)new Record(columns.ToDictionary(c => c.Alias,
                    c => n.Properties.GetValueOrDefault(c.Key))))
                .ToList());
    }

    private static Dictionary<string, object> ParseProperties(string text)
    {
        var properties = new Dictionary<string, object>();
        foreach (Match property in Property().Matches(text))
        {
            var value = property.Groups["value"].Value;
            properties[property.Groups["key"].Value] = value switch
            {
                "null" => null,
                "true" => true,
                "false" => false,
                _ when value[0] is '\'' or '"' => value[1..^1],
                _ when long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
                _ => double.Parse(value, CultureInfo.InvariantCulture)
            };
        }

        return properties;
    }

    [GeneratedRegex(@"^\s*CREATE\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex CreateStatement();

    [GeneratedRegex(@"\(\s*\w*\s*:\s*(?<label>\w+)\s*(?:\{(?<props>[^}]*)\})?\s*\)")]
    private static partial Regex NodePattern();

    [GeneratedRegex(@"(?<key>\w+)\s*:\s*(?<value>'[^']*'|""[^""]*""|[^,\s]+)")]
    private static partial Regex Property();

    [GeneratedRegex(@"^\s*MATCH\s*\(\s*(?<var>\w+)\s*(?::\s*(?<label>\w+))?\s*\)\s*RETURN\s+(?<ret>.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex MatchStatement();

    [GeneratedRegex(@"^(?<var>\w+)\.(?<key>\w+)(?:\s+AS\s+(?<alias>\w+))?$", RegexOptions.IgnoreCase)]
    private static partial Regex ReturnItem();
}
