/*
 * Collects module-level constant values and `Dataset(...)` definitions from a parsed Python
 * module, then uses them to resolve literals, `Dataset` calls and f-strings. `Scan` must run
 * before `ResolveFString`, because f-string placeholders are looked up only in the `Scalars` table
 * that `Scan` fills. `Scan` hands each top-level assignment to `TryRecordAssignment`, which stores
 * literal values in `Scalars` and `Dataset` calls in `Datasets`, both keyed by the assigned name.
 * A later assignment to the same name overwrites the earlier entry. Literals come back as a bool,
 * a string, number text, `object[]` for tuples, `List<object?>` for lists, or null when they
 * cannot be resolved.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated;

using System.Text;
using Antlr4.Runtime.Tree;

/// <summary>
/// Pre-scans module-level constant assignments and Dataset definitions,
/// then resolves references to those constants.
/// </summary>
internal sealed class ConstantResolver {
    /// <summary>
    /// A name assigned `None`, or anything `ResolveLiteral` cannot resolve, is never added, because
    /// `TryRecordAssignment` skips null results.
    /// </summary>
    public Dictionary<string, object?> Scalars { get; } = new();
    public Dictionary<string, DatasetRef> Datasets { get; } = new();

    /// <summary>
    /// Scan module-level statements for constant assignments and Dataset definitions.
    /// </summary>
    public void Scan(Python3Parser.File_inputContext module) {
        // Only top-level statements are read. Compound statements (`if`, `def`, `class`) have no
        // `simple_stmts`, so constants inside them are not recorded.
        foreach (var stmtCtx in module.stmt()) {
            // Module-level constants live at:
            //   stmt > simple_stmts > simple_stmt > expr_stmt
            var simpleStmts = stmtCtx.simple_stmts();
            if (simpleStmts is null) continue;
            // One line can hold several statements separated by semicolons, and each one is
            // checked.
            foreach (var simple in simpleStmts.simple_stmt()) {
                var exprStmt = simple.expr_stmt();
                if (exprStmt is null) continue;
                TryRecordAssignment(exprStmt);
            }
        }
    }

    private void TryRecordAssignment(Python3Parser.Expr_stmtContext exprStmt) {
        // Must be an assignment (has ASSIGN operator, not aug-assign).
        // ctx.ASSIGN() is the terminal; aug_assign() is non-null for `x += 1`.
        if (exprStmt.ASSIGN().Length == 0) return;

        var exprs = exprStmt.testlist_star_expr();
        if (exprs.Length < 2) return;

        // In a chained assignment only the first target and the last value are used, so `a = b =
        // "x"` records `a` only.
        var nameExpr = exprs[0];
        var valueExpr = exprs[^1];

        var name = PyAstHelpers.AsName(nameExpr);
        if (name is null) return;

        // The literal check and the Dataset check run independently. A call has more than one
        // child, so `ResolveLiteral` returns null for it and it never lands in `Scalars`.
        var literal = ResolveLiteral(valueExpr);
        if (literal is not null) {
            Scalars[name] = literal;
        }

        // Check if value is a Dataset(...) call
        var atomExpr = PyAstHelpers.UnwrapAtomExpr(valueExpr);
        if (atomExpr is not null) {
            var dataset = ResolveDatasetCall(atomExpr);
            if (dataset is not null) {
                Datasets[name] = dataset;
            }
        }
    }

    public object? ResolveLiteral(IParseTree? node) {
        if (node is null) return null;

        // Walk down single-child wrappers to the actual terminal/atom
        IParseTree current = node;
        // Descends through the chain of one-child grammar wrappers. A lone `"x"` ends on its
        // STRING terminal, while `"a" "b"` stops at a multi-child atom.
        while (current.ChildCount == 1) {
            current = current.GetChild(0);
        }

        if (current is ITerminalNode terminal) {
            switch (terminal.Symbol.Type) {
                case Python3Parser.NAME:
                    var text = terminal.GetText();
                    return text switch {
                        "True" => true,
                        "False" => false,
                        "None" => null,
                        _ => text  // might be a constant name
                    };
                case Python3Parser.STRING:
                    return PyAstHelpers.ExtractStringConstant(terminal);
                case Python3Parser.NUMBER:
                    // Numbers stay as source text, so `1_000` resolves to "1_000".
                    return terminal.GetText();
                default:
                    return null;
            }
        }

        // atom node - could be string, number, name, tuple, list, dict
        if (current is Python3Parser.AtomContext atom) {
            return ResolveAtomLiteral(atom);
        }

        // Calls, operators and other multi-child expressions resolve to null.
        return null;
    }

    private object? ResolveAtomLiteral(Python3Parser.AtomContext atom) {
        // Name (True, False, None, or constant name)
        if (atom.name() is not null) {
            var text = atom.name().GetText();
            return text switch {
                "True" => true,
                "False" => false,
                "None" => null,
                _ => text
            };
        }

        // Number
        if (atom.NUMBER() is not null) {
            return atom.NUMBER().GetText();
        }

        // String(s) -- concatenated like Python
        var strings = atom.STRING();
        if (strings is not null && strings.Length > 0) {
            // Adjacent strings are joined as Python does, so `"a" "b"` gives "ab". A part that
            // cannot be extracted adds nothing.
            var parts = strings.Select(s => PyAstHelpers.ExtractStringConstant(s) ?? "");
            return string.Join("", parts);
        }

        // Tuple/List: testlist_comp inside parens/brackets
        var testlistComp = atom.testlist_comp();
        if (testlistComp is not null && atom.OPEN_PAREN() is not null) {
            return ResolveTupleOrList(testlistComp, asTuple: true);
        }
        if (testlistComp is not null && atom.OPEN_BRACK() is not null) {
            return ResolveTupleOrList(testlistComp, asTuple: false);
        }

        // Empty `()` and `[]` have no `testlist_comp`, and dict or set displays are not handled
        // here, so all of these give null.
        return null;
    }

    private object? ResolveTupleOrList(Python3Parser.Testlist_compContext ctx, bool asTuple) {
        var items = new List<object?>();
        foreach (var child in ctx.children) {
            if (child is Python3Parser.TestContext test) {
                var val = ResolveLiteral(test);
                // Null means unresolvable, so any null item, `None` included, makes the whole
                // collection null. For example, `["a", None]` gives null.
                if (val is null) return null; // unresolvable
                items.Add(val);
            }
        }
        return asTuple ? items.ToArray() : items;
    }

    /// <summary>
    /// Resolve a Dataset("uri", extra={...}) call expression.
    /// </summary>
    public DatasetRef? ResolveDatasetCall(Python3Parser.Atom_exprContext atomExpr) {
        if (PyAstHelpers.GetCalleeName(atomExpr) != "Dataset") return null;

        var args = PyAstHelpers.GetCallArgs(atomExpr);
        if (args is null) return null;

        string? uri = null;
        Dictionary<string, object?>? extra = null;

        var argumentList = args.argument();
        // First positional arg is URI
        if (argumentList.Length > 0) {
            var firstArg = argumentList[0];
            // The first argument counts as the URI only if it has no keyword name.
            if (!PyAstHelpers.TryGetArgumentKwargName(firstArg, out _)) {
                // Positional argument
                uri = PyAstHelpers.ExtractStringConstant(firstArg.test()[0]);
            }
        }

        // Check keyword args: uri= and extra=
        foreach (var arg in argumentList) {
            if (PyAstHelpers.TryGetArgumentKwargName(arg, out var kwargName)) {
                if (kwargName == "uri") {
                    // The `??=` means a positional URI beats `uri=`. `test()[1]` is the expression
                    // after the `=`.
                    uri ??= PyAstHelpers.ExtractStringConstant(arg.test()[1]);
                } else if (kwargName == "extra") {
                    // If `extra=` appears more than once, the last occurrence wins. A non-dict
                    // value yields null.
                    extra = ResolveDict(arg.test()[1]);
                }
            }
        }

        // Without a string URI no `DatasetRef` is built, whatever else the call holds.
        if (uri is null) return null;
        return DatasetRef.FromAirflowDataset(uri, extra);
    }

    private Dictionary<string, object?>? ResolveDict(IParseTree node) {
        // Walk down to dictorsetmaker
        IParseTree? current = node;
        while (current is { ChildCount: 1 }) {
            current = current.GetChild(0);
        }

        if (current is not Python3Parser.AtomContext atom || atom.dictorsetmaker() is null) {
            return null;
        }

        var result = new Dictionary<string, object?>();
        var dictCtx = atom.dictorsetmaker();

        // dictorsetmaker children: test ':' test (',' test ':' test)*
        // Children come in groups of 3 (key, ':', value) optionally followed by ','
        var children = dictCtx.children?.ToList() ?? [];
        // Children repeat as key, ':', value, ','. For `{"a": 1, "b": "x"}` the loop reads index 0
        // with value 2, then index 4 with value 6.
        for (int i = 0; i + 2 < children.Count; i += 4) { // skip ':' and ','
            var keyNode = children[i];
            var valueNode = children[i + 2];

            // Keys that are not string constants are skipped.
            var key = PyAstHelpers.ExtractStringConstant(keyNode);
            if (key is null) continue;

            // Only strings, numbers, `True`, `False` and `None` are kept. Any other value leaves
            // its key out, so the result can be an empty dictionary.
            if (TryResolveConstant(valueNode, out var value)) {
                result[key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Unlike `ResolveLiteral`, this returns a success flag, so a resolved `None` differs from
    /// failure, and plain names other than the three keywords fail.
    /// </summary>
    private bool TryResolveConstant(IParseTree? node, out object? value) {
        value = null;
        if (node is null) return false;

        // Walk down single-child wrappers (atom_expr → atom, etc.)
        IParseTree current = node;
        while (current.ChildCount == 1) current = current.GetChild(0);

        if (current is ITerminalNode terminal) {
            switch (terminal.Symbol.Type) {
                case Python3Parser.STRING:
                    value = PyAstHelpers.ExtractStringConstant(terminal);
                    // A string whose contents cannot be extracted counts as unresolved.
                    return value is not null;
                case Python3Parser.NUMBER:
                    value = terminal.GetText();
                    return true;
                case Python3Parser.NAME:
                    return TryKeywordConstant(terminal.GetText(), out value);
            }
            return false;
        }

        if (current is Python3Parser.AtomContext atom) {
            if (atom.name() is not null) return TryKeywordConstant(atom.name().GetText(), out value);
            if (atom.NUMBER() is not null) { value = atom.NUMBER().GetText(); return true; }
            var strings = atom.STRING();
            if (strings is not null && strings.Length > 0) {
                value = string.Join("", strings.Select(s => PyAstHelpers.ExtractStringConstant(s) ?? ""));
                return true;
            }
        }

        return false;
    }

    private static bool TryKeywordConstant(string text, out object? value) {
        switch (text) {
            case "True": value = true; return true;
            case "False": value = false; return true;
            case "None": value = null; return true;
            default: value = null; return false;
        }
    }

    /// <summary>
    /// Try to resolve f-string with known constants.
    /// Returns null if resolution fails.
    /// </summary>
    public string? ResolveFString(IParseTree node) {
        // A null node becomes "", which the length check turns into null.
        var text = node?.GetText() ?? "";
        if (text.Length < 2) return null;

        // Detect prefix: [rRbBuU]*[fF][bB]?
        var prefix = ExtractStringPrefix(text);
        // The prefix is everything before the first quote, so `rf"x"` has prefix "rf".
        var rawString = text[prefix.Length..].Trim();

        // Strip quotes
        var strContent = StripQuotes(rawString);
        if (strContent is null) return null;

        if (!prefix.Contains('f') && !prefix.Contains('F')) {
            // Without an f, the raw text between the quotes is returned as written.
            return strContent; // Not f-string, return as-is
        }

        // Resolve f-string expressions against known constants
        var result = new StringBuilder();
        int pos = 0;
        while (pos < strContent.Length) {
            // Doubled braces are escapes and emit a single literal brace.
            if (strContent[pos] == '{' && pos + 1 < strContent.Length && strContent[pos + 1] == '{') {
                result.Append('{');
                pos += 2;
                continue;
            }
            if (strContent[pos] == '}' && pos + 1 < strContent.Length && strContent[pos + 1] == '}') {
                result.Append('}');
                pos += 2;
                continue;
            }
            if (strContent[pos] == '{') {
                // The first closing brace ends the placeholder.
                int closeIdx = strContent.IndexOf('}', pos + 1);
                if (closeIdx < 0) return null; // unclosed

                var expr = strContent[(pos + 1)..closeIdx];
                // Strip conversion (!r) and format spec (:.2f)
                int colonIdx = expr.IndexOfAny([':', '!']);
                if (colonIdx >= 0) expr = expr[..colonIdx];
                expr = expr.Trim();

                // Resolve against constants
                if (!Scalars.TryGetValue(expr, out var val)) return null; // unresolvable
                if (val is object[] or List<object?>) return null; // non-scalar

                // Bools print as "True" and "False", matching Python's output.
                result.Append(val?.ToString() ?? "");
                pos = closeIdx + 1;
            } else {
                result.Append(strContent[pos]);
                pos++;
            }
        }

        return result.ToString();
    }

    private static string ExtractStringPrefix(string rawString) {
        var prefix = new StringBuilder();
        foreach (var c in rawString) {
            // Stops at the first quote of either kind.
            if (c is '\'' or '"') break;
            prefix.Append(c);
        }
        return prefix.ToString();
    }

    private static string? StripQuotes(string s) {
        // Triple quotes are tested first so `"""x"""` yields "x" rather than `""x""`. Unquoted
        // input returns null.
        if (s.Length >= 6) {
            if (s.StartsWith("\"\"\"") && s.EndsWith("\"\"\"")) return s[3..^3];
            if (s.StartsWith("'''") && s.EndsWith("'''")) return s[3..^3];
        }
        if (s.Length >= 2) {
            if (s.StartsWith("\"") && s.EndsWith("\"")) return s[1..^1];
            if (s.StartsWith("'") && s.EndsWith("'")) return s[1..^1];
        }
        return null;
    }
}
