using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

public partial class QlikSenseOnPremProcessor
{
    internal sealed partial record RepositoryAppObjects
    {
    }

    // The outcome of reading an app's data model: the tables read, or the status that refused them.
    internal sealed record DataModelRead(List<QlikTable> Tables, HttpStatusCode? Forbidden)
    {
        /// <summary>
        /// Both parts null means the data model was neither read nor refused, so OpenWithoutData is
        /// false.
        /// </summary>
        internal static readonly DataModelRead FromEngine = new(Tables: null, Forbidden: null);

        /// <summary>
        /// True once tables were read or a status refused them. Only the both-null case leaves this
        /// false.
        /// </summary>
        internal bool OpenWithoutData => Tables != null || Forbidden.HasValue;
    }

    /// <summary>
    /// Matches fields to the dimensions and expressions that reference them, over the fields actually present.
    /// </summary>
    private sealed class FieldIndex
    {
        private readonly Dictionary<(string AppId, string Name), List<string>> _lookup = new();
        private readonly Dictionary<string, HashSet<string>> _namesByApp = new();
        private readonly Dictionary<string, Regex> _patterns = new();

        public FieldIndex(IEnumerable<QlikField> fields)
        {
            foreach (var field in fields)
            {
                // Fields without a name or app id can never be matched, so they are skipped.
                if (string.IsNullOrEmpty(field.Name) || string.IsNullOrEmpty(field.AppId))
                    continue;

                var key = (field.AppId, field.Name);
                if (!_lookup.TryGetValue(key, out var ids))
                {
                    ids = new List<string>();
                    _lookup[key] = ids;
                }
                // One app can hold several fields with the same name. Every unique id is kept, and
                // each one is returned on a match.
                ids.Add(field.UniqueId);

                if (!_namesByApp.TryGetValue(field.AppId, out var names))
                {
                    names = new HashSet<string>();
                    _namesByApp[field.AppId] = names;
                }
                names.Add(field.Name);
            }
        }

        public IEnumerable<string> Referenced(string appId, IEnumerable<string> dimensionFieldNames, IEnumerable<string> expressions)
        {
            var matched = new HashSet<string>();

            foreach (var entry in dimensionFieldNames)
            {
                // A leading '=' is dropped before lookup. For example, "= Region " becomes
                // "Region".
                var name = entry.TrimStart('=').Trim();
                if (_lookup.ContainsKey((appId, name)))
                    matched.Add(name);
            }

            // An app with no indexed fields gets no expression parsing at all.
            if (_namesByApp.TryGetValue(appId, out var names))
            {
                foreach (var text in expressions)
                {
                    // Each expression is parsed once and then tested against every field name of
                    // the app.
                    var expression = QlikExpression.Parse(text);
                    foreach (var name in names)
                    {
                        // Patterns are cached by field name alone, so apps that share a name share
                        // one regex.
                        if (!_patterns.TryGetValue(name, out var pattern))
                        {
                            pattern = FieldReferencePattern(name);
                            _patterns[name] = pattern;
                        }
                        if (expression.References(name, pattern))
                            matched.Add(name);
                    }
                }
            }

            // Collecting names in a set first means a field hit by both a dimension and an
            // expression yields its ids only once.
            foreach (var name in matched)
            {
                if (_lookup.TryGetValue((appId, name), out var ids))
                    foreach (var id in ids)
                        yield return id;
            }
        }
    }

    /// <summary>
    /// An expression with the names quoted in double quotes or brackets lifted out, and the
    /// remaining bare text with every quoted run blanked.
    /// </summary>
    private sealed class QlikExpression
    {
        private readonly HashSet<string> _quoted = new(StringComparer.Ordinal);
        private string _bare = "";

        public static QlikExpression Parse(string expression)
        {
            var expr = new QlikExpression();
            var bare = new StringBuilder(expression.Length);
            int i = 0;
            while (i < expression.Length)
            {
                var c = expression[i];
                // Single-quoted runs are string literals. They are blanked out of the bare text,
                // but their content is never recorded as a field name.
                var close = c switch { '"' => '"', '\'' => '\'', '[' => ']', _ => '\0' };
                var end = close == '\0' ? -1 : expression.IndexOf(close, i + 1);
                // An opener with no closing partner stays as an ordinary bare character.
                if (end < 0)
                {
                    bare.Append(c);
                    i++;
                    continue;
                }
                // For example, "[ Sales Amount ]" records "Sales Amount", which is then compared
                // ordinally against field names.
                if (c != '\'')
                    expr._quoted.Add(expression[(i + 1)..end].Trim());

                // Space out the whole quoted run so nothing inside it can match as a bare name.
                bare.Append(' ', end - i + 1);
                i = end + 1;
            }
            expr._bare = bare.ToString();
            return expr;
        }

        public bool References(string fieldName, Regex unquotedPattern) =>
            _quoted.Contains(fieldName) || unquotedPattern.IsMatch(_bare);
    }

    // What the script parser pulled out of a load script: table loads, SQL statements,
    // file sources, store targets, resident loads and file reads.
    internal sealed record ParsedScript(
        Dictionary<string, QlikScriptTableSource> TableSources,
        List<QlikScriptSqlSource> SqlSources,
        List<QlikScriptFileSource> FileSources,
        List<QlikScriptStoreTarget> StoreTargets,
        List<QlikScriptResidentLoad> ResidentLoads,
        List<QlikScriptFileSource> FileReads);
}
