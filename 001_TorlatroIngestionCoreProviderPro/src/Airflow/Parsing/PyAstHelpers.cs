using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated;
using static Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated.Python3Parser;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Helper methods for traversing the Python 3 ANTLR parse tree.
/// Provides domain-specific query methods for common Airflow DAG patterns.
/// </summary>
internal static class PyAstHelpers
{
    /// <summary>
    /// Gets the callee name of an atom_expr: for DAG(...) returns "DAG",
    /// for bigquery.BigQueryInsertJobOperator(...) returns "BigQueryInsertJobOperator".
    /// Handles chained trailers like a.b.c(...) by checking the penultimate trailer.
    /// </summary>
    public static string? GetCalleeName(Python3Parser.Atom_exprContext atomExpr)
    {
        var atom = atomExpr.atom();
        var trailers = atomExpr.trailer();

        if (trailers == null || trailers.Length == 0)
            return GetAtomName(atom);

        // Only the outermost trailer decides the form: a call takes the name before it, and an
        // attribute access takes its own name.
        var lastTrailer = trailers[^1];

        // Direct call: Name(args...) — this is the last trailer with (args)
        if (lastTrailer.OPEN_PAREN() != null)
        {
            // Check previous trailer for dotted name: a.b(args)
            for (int i = trailers.Length - 2; i >= 0; i--)
            {
                var t = trailers[i];
                if (t.DOT() != null && t.name() != null)
                    return t.name().GetText();
                // If the previous trailer is a call, this is deeper nesting — stop
                if (t.OPEN_PAREN() != null)
                    break;
            }
            // Also reached for a call on a non-name atom, such as a literal, which gives null.
            return GetAtomName(atom);
        }

        // Attribute access: a.Name
        if (lastTrailer.DOT() != null && lastTrailer.name() != null)
            return lastTrailer.name().GetText();

        return GetAtomName(atom);
    }

    /// <summary>
    /// Checks whether an atom_expr matches the pattern: X.partial(...).expand(...)
    /// Returns true and gives out the partial arguments if matching.
    /// </summary>
    public static bool IsPartialExpand(Python3Parser.Atom_exprContext atomExpr, out Python3Parser.ArglistContext? partialArgs, out string? operatorClassName)
    {
        partialArgs = null;
        operatorClassName = null;

        var trailers = atomExpr.trailer();
        // Minimum: .partial( arglist? ).expand( arglist? ) = 4 trailers
        if (trailers == null || trailers.Length < 4)
            return false;

        var trailerArr = trailers;
        var count = trailerArr.Length;

        // Check: last trailer is call (...) of .expand
        if (trailerArr[count - 1].OPEN_PAREN() == null)
            return false;
        // The ?. makes a trailer that has a DOT but no name fail the check instead of throwing.
        if (trailerArr[count - 2].DOT() == null || trailerArr[count - 2].name()?.GetText() != "expand")
            return false;

        // Check: third from end is call (...) of .partial
        if (trailerArr[count - 3].OPEN_PAREN() == null)
            return false;
        if (trailerArr[count - 4].DOT() == null || trailerArr[count - 4].name()?.GetText() != "partial")
            return false;

        // Null when .partial() has no arguments; the method still returns true in that case.
        partialArgs = trailerArr[count - 3].arglist();

        // Get the class name from before the .partial trailer
        // The .partial trailer is at count-4, so class trailer is at count-5
        // But partial might be first after atom (no class trailer), e.g.: BashOperator.partial(...)
        if (count >= 5 && trailerArr[count - 5].DOT() != null && trailerArr[count - 5].name() != null)
        {
            operatorClassName = trailerArr[count - 5].name().GetText();
        }
        else
        {
            // .partial() directly on atom: atom.partial(...).expand(...)
            operatorClassName = GetAtomName(atomExpr.atom());
        }

        return true;
    }

    /// <summary>
    /// Extracts a keyword argument's value from an arglist context.
    /// Returns the test/expression parse tree node for the named keyword (e.g., "name" from name="...").
    /// </summary>
    public static IParseTree? GetKwargValue(Python3Parser.ArglistContext? args, string name)
    {
        if (args == null) return null;
        foreach (var arg in args.argument())
        {
            // Only keyword arguments match. Positional, *args and **kwargs entries are skipped,
            // and the first duplicate keyword wins.
            if (TryGetArgumentKwargName(arg, out var argName) && argName == name)
            {
                // Value is the second test context
                var tests = arg.test();
                // Takes the last test, which is the value side of name=value.
                return tests[^1];
            }
        }
        return null;
    }

    /// <summary>
    /// Gets the arglist from a call trailer of an atom_expr.
    /// Returns null if no call or no args.
    /// </summary>
    public static Python3Parser.ArglistContext? GetCallArgs(Python3Parser.Atom_exprContext atomExpr)
    {
        var trailers = atomExpr.trailer();
        if (trailers == null || trailers.Length == 0)
            return null;

        var lastTrailer = trailers[^1];
        if (lastTrailer.OPEN_PAREN() == null)
            return null;

        // Null for an empty call such as f().
        return lastTrailer.arglist();
    }

    /// <summary>
    /// Checks whether an argument context has a keyword name (argument : test ASSIGN test | test comp_for? | STAR test | POWER test).
    /// Returns true and gives out the keyword name if this is a kwarg, false otherwise.
    /// </summary>
    public static bool TryGetArgumentKwargName(Python3Parser.ArgumentContext arg, out string argName)
    {
        // Callers must check the return value, because argName is empty when it is false.
        argName = "";
        var tests = arg.test();
        // Both the count check and the ASSIGN check are needed, because a positional test alone
        // has one test and no ASSIGN.
        if (tests.Length == 2 && arg.ASSIGN() != null)
        {
            var nameTest = tests[0];
            // This is the text of the whole left-hand test, which for a valid keyword argument is
            // the bare identifier.
            argName = nameTest.GetText();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts a plain string constant from a parse tree node, stripping quotes.
    /// Handles: a chain of single-child rules down to a STRING token or an atom made only of STRING tokens.
    /// Returns null if the node is not a simple string literal.
    /// </summary>
    public static string? ExtractStringConstant(IParseTree? node)
    {
        if (node == null)
            return null;

        // Unwrap chain rules until we get to atom with a single STRING terminal
        var current = node;
        // Descends only while each node has exactly one child, so any operator, call or
        // concatenation stops the descent and gives null below.
        while (current.ChildCount == 1)
            current = current.GetChild(0);

        string raw;
        if (current is ITerminalNode terminal && terminal.Symbol.Type == STRING)
        {
            raw = terminal.GetText();
        }
        // atom with only STRING children and no other content
        else if (current is AtomContext atom && IsAllStringTokens(atom))
        {
            // Adjacent literals like "a" "b" give the combined text "\"a\"\"b\"". Only the outer
            // quotes are removed, so the inner quote pair stays in the result.
            raw = atom.GetText();
        }
        else
        {
            return null;
        }

        // Rejects anything too short to hold an opening and a closing quote.
        if (raw.Length < 2)
            return null;

        // Triple-quoted strings: """...""" or '''...'''
        var trimmed = raw.Trim();
        // Six is the length of the shortest triple-quoted literal, """""". The check stops a
        // two-character "" from being read as a triple delimiter.
        if (trimmed.Length >= 6)
        {
            if (trimmed.StartsWith("\"\"\"") || trimmed.StartsWith("'''"))
            {
                var delimiter = trimmed[..3];
                if (trimmed.EndsWith(delimiter))
                    return trimmed[3..^3];
            }
        }

        // A prefixed literal such as r'x' or f"x" fails this test and gives null.
        if ((trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
            || (trimmed.StartsWith("'") && trimmed.EndsWith("'")))
        {
            return UnquoteSimple(trimmed);
        }

        return null;
    }

    private static bool IsAllStringTokens(AtomContext atom)
    {
        // Check if all children are STRING terminals
        if (atom.ChildCount == 0)
            return false;
        for (int i = 0; i < atom.ChildCount; i++)
        {
            if (atom.GetChild(i) is not ITerminalNode node || node.Symbol.Type != STRING)
                return false;
        }
        return true;
    }

    private static string UnquoteSimple(string raw)
    {
        // Drop the surrounding quotes and resolve the common escape sequences
        return raw[1..^1]
            .Replace("\\\"", "\"")
            .Replace("\\'", "'")
            .Replace("\\\\", "\\")
            .Replace("\\n", "\n")
            .Replace("\\t", "\t");
    }

    /// <summary>
    /// Extracts the variable name from a callback/param argument expression.
    /// Used for tracking where callbacks are defined in the DAG file.
    /// </summary>
    public static string? AsName(IParseTree? node)
    {
        if (node == null)
            return null;

        var current = node;
        // Unwraps the same way as ExtractStringConstant. An atom that is not a name, such as a
        // literal, gives null.
        while (current.ChildCount == 1)
            current = current.GetChild(0);

        if (current is AtomContext atom)
            return GetAtomName(atom);

        if (current is ITerminalNode terminal && terminal.Symbol.Type == NAME)
            return terminal.GetText();

        return null;
    }

    /// <summary>
    /// Gets the name text of an atom, or null if the atom is not a name.
    /// </summary>
    public static string? GetAtomName(AtomContext? atom)
    {
        if (atom == null)
            return null;

        // Atom contains a name child rule → extract from ParserRuleContext
        if (atom.name() != null)
            return atom.name().GetText();

        return null;
    }

    /// <summary>
    /// Unwraps an expression tree node down to the nearest atom_expr context,
    /// returning null if the expression is not a simple atom_expr.
    /// </summary>
    public static Python3Parser.Atom_exprContext? UnwrapAtomExpr(IParseTree? node)
    {
        var current = node;
        while (current != null)
        {
            if (current is Python3Parser.Atom_exprContext atomExpr)
                return atomExpr;
            // Descends only through nodes with a single child, so a call wrapped in an operator,
            // such as not f(), gives null.
            if (current.ChildCount == 1)
                current = current.GetChild(0);
            else
                return null;
        }
        return null;
    }

    /// <summary>
    /// Returns the original source text spanned by a parse tree context, trimmed.
    /// </summary>
    public static string RenderSource(ParserRuleContext ctx)
    {
        // Uses the character stream rather than GetText, so whitespace and comments inside the
        // span are kept. This needs Stop, which must be set, so the context has to be fully
        // parsed.
        var interval = new Antlr4.Runtime.Misc.Interval(ctx.Start.StartIndex, ctx.Stop.StopIndex);
        return ctx.Start.InputStream.GetText(interval).Trim();
    }
}
