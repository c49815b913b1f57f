using System.Collections.Generic;
using Antlr4.Runtime;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Counts, for one Python source: the deepest nesting of brackets - parentheses,
/// square brackets and braces - the deepest block-indentation level, and the longest
/// run of consecutive prefix-operator tokens (<c>+</c>, <c>-</c>, <c>~</c>). Each is an
/// attacker-controlled recursion driver the parser turns into one nested parse-tree
/// level: bracket depth per open bracket, indent depth per level, prefix run per
/// operator.
/// </summary>
/// <remarks>
/// The string scan only tracks delimiter depth; brackets, <c>#</c> and <c>"</c> inside a
/// comment or a string literal open and close themselves inside that span, so they are
/// skipped. The indent scan tracks an indentation stack - back-dedents change the level,
/// so the deepest indent is not simply the longest run of leading whitespace - and
/// counts every line that is neither blank nor a comment, continuation lines included.
/// The prefix-operator run is not a string scan: it is read off the already-produced
/// token stream, counting consecutive default-channel operator tokens.
/// </remarks>
internal readonly record struct PythonNesting(
    int MaxBracketDepth,
    int MaxIndentDepth,
    int MaxPrefixOperatorRun)
{
    /// <summary>
    /// Exceeding any one of the three measures is enough; the limit is a strict greater-than, so a
    /// depth equal to the limit passes.
    /// </summary>
    internal bool Exceeds(int limit) =>
        MaxBracketDepth > limit || MaxIndentDepth > limit || MaxPrefixOperatorRun > limit;
}

internal static class PythonNestingGuard
{
    internal static PythonNesting Measure(string source, IReadOnlyList<IToken> tokens)
    {
        int maxBracketDepth = 0;
        int bracketDepth = 0;
        int i = 0;
        while (i < source.Length)
        {
            char c = source[i];
            // Strings and comments are checked before brackets, so "(" inside either one never
            // changes the depth.
            if (c == '#')
            {
                i = SkipComment(source, i);
                continue;
            }
            if (c == '"' || c == '\'')
            {
                i = SkipString(source, i);
                continue;
            }
            switch (c)
            {
                case '(' or '[' or '{':
                    bracketDepth++;
                    if (bracketDepth > maxBracketDepth) maxBracketDepth = bracketDepth;
                    break;
                case ')' or ']' or '}':
                    // Closing brackets with no matching opener are ignored, so the depth never
                    // goes below zero.
                    if (bracketDepth > 0) bracketDepth--;
                    break;
            }
            i++;
        }
        return new PythonNesting(
            maxBracketDepth,
            MeasureIndentDepth(source),
            MeasurePrefixOperatorRun(tokens));
    }

    private static int MeasurePrefixOperatorRun(IReadOnlyList<IToken> tokens)
    {
        int max = 0;
        int run = 0;
        foreach (var token in tokens)
        {
            // Tokens on other channels, such as hidden whitespace, are skipped and do not break a
            // run.
            if (token.Channel != Antlr4.Runtime.TokenConstants.DefaultChannel) continue;
            // For example, - - ~x gives a run of 3. Any other default-channel token resets the run
            // to 0.
            if (token.Type is Generated.Python3Lexer.ADD or Generated.Python3Lexer.MINUS
                or Generated.Python3Lexer.NOT_OP) { run++; if (run > max) max = run; }
            else run = 0;
        }
        return max;
    }

    // `#` to, not including, the newline.
    private static int SkipComment(string source, int start)
    {
        int i = start;
        while (i < source.Length && source[i] != '\n') i++;
        return i;
    }

    // Skip one string literal - triple-quoted or otherwise - so brackets, `#` and
    // newlines inside it are not counted as code.
    private static int SkipString(string source, int start)
    {
        char quote = source[start];
        // Three matching quotes make the literal triple-quoted, so for example '' followed by ' is
        // read as the start of a ''' literal.
        bool triple = start + 2 < source.Length && source[start + 1] == quote && source[start + 2] == quote;
        int delimiterLength = triple ? 3 : 1;
        int i = start + delimiterLength;
        while (i < source.Length)
        {
            // Skips the escaped character, so \" does not end the literal. A trailing backslash
            // steps past the end, and the loop condition stops it.
            if (source[i] == '\\') { i += 2; continue; }
            if (source[i] == quote && MatchesDelimiter(source, i, quote, delimiterLength))
                return i + delimiterLength;
            i++;
        }
        // An unterminated literal consumes the rest of the source, so any bracket after it goes
        // uncounted.
        return source.Length;
    }

    private static bool MatchesDelimiter(string source, int index, char quote, int delimiterLength)
    {
        // Prevents reading past the end when a single quote sits near the end of the input.
        if (index + delimiterLength > source.Length) return false;
        for (int k = 0; k < delimiterLength; k++)
            if (source[index + k] != quote) return false;
        return true;
    }

    // Indent depth is logical nesting, not visual indent: the parser matches INDENT and
    // DEDENT tokens, so it creates a level per increase and removes one per decrease of
    // the *stack*. Back-dedents - `if a:\n  try:\n    x\n  y` - emit two DEDENTs and
    // close the inner block; the deepest indent ever seen is wrong for that.
    private static int MeasureIndentDepth(string source)
    {
        var stack = new Stack<int>();
        int maxDepth = 0;
        // Splits on every newline, including those inside triple-quoted strings, so lines inside
        // such strings are counted by their indentation too.
        foreach (var raw in source.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            int indent = LeadingWhitespace(line);
            // Blank lines produce no INDENT or DEDENT, so they leave the stack as it is.
            if (indent == line.Length) continue;   // line is empty or spaces and tabs only
            if (line[indent] == '#') continue;
            while (stack.Count > 0 && stack.Peek() >= indent) stack.Pop();  // DEDENT
            // A zero indent is never pushed, so top-level code has depth 0. Tabs and spaces both
            // count as one column.
            if (indent > 0) stack.Push(indent);                             // INDENT
            if (stack.Count > maxDepth) maxDepth = stack.Count;
        }
        return maxDepth;
    }

    private static int LeadingWhitespace(string line)
    {
        int i = 0;
        while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) i++;
        return i;
    }
}
