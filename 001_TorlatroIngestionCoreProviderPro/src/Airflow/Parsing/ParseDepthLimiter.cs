using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Derives from ParseCanceledException so ANTLR's error strategies let it propagate instead of
/// trying to recover from it.
/// </summary>
internal sealed class ParseDepthExceededException : ParseCanceledException
{
    public ParseDepthExceededException(int depth, int limit)
    {
        Depth = depth;
        Limit = limit;
    }

    public int Depth { get; }
    public int Limit { get; }
}

/// <summary>
/// Caps nested parse-rule activation depth. ANTLR's ATN interpreter recurses per
/// nested expression (up to 9 rule contexts per level), unbounded on
/// attacker-supplied DAG source — a few hundred brackets overflow the
/// 1 MB background-thread stack during prediction. Depth counts rule-context
/// activations.
/// </summary>
internal sealed class ParseDepthLimiter : IParseTreeListener
{
    // Upper bound on rule-context activations per single nested-expression level,
    // measured empirically: ~7/level on the trailer/atom_expr chain plus ~2/level
    // on the projected argument chain. Overestimating is safe — it only makes
    // the budget stricter.
    internal const int RuleContextsPerNestingLevel = 9;

    // Constant allowance for contexts activated outside the nested-expression
    // chain; without it a nesting depth of 1 would already exceed the budget.
    internal const int StatementHeadroom = 100;

    private int _depth;

    public ParseDepthLimiter(int maxRuleDepth)
    {
        MaxRuleDepth = maxRuleDepth;
    }

    internal int MaxRuleDepth { get; }

    /// <summary>
    /// Example: a nesting depth of 50 gives 50 * 9 + 100 = 550 rule activations.
    /// </summary>
    internal static ParseDepthLimiter ForNestingDepth(int maxNestingDepth) =>
        new(maxNestingDepth * RuleContextsPerNestingLevel + StatementHeadroom);

    public void EnterEveryRule(ParserRuleContext ctx)
    {
        // Incremented on every rule entry and decremented on exit, so it tracks the current stack
        // of open rule contexts, not the total count.
        _depth++;
        // Throws as soon as the count goes past the limit, so a depth equal to MaxRuleDepth is
        // still allowed.
        if (_depth > MaxRuleDepth)
            throw new ParseDepthExceededException(_depth, MaxRuleDepth);
    }

    public void ExitEveryRule(ParserRuleContext ctx)
    {
        // The exception unwinds without calling ExitEveryRule, so an instance is not reliable
        // after it has thrown.
        _depth--;
    }

    public void VisitTerminal(ITerminalNode node) { }
    public void VisitErrorNode(IErrorNode node) { }
}
