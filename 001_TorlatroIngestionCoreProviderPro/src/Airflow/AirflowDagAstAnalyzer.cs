/*
 * Parses a DAG's Python source with an ANTLR Python 3 grammar and turns the operator and task
 * relationships found in the tree into deduplicated conditional-dependency records whose keys
 * carry this host name. Analyze lexes the whole source first and measures bracket, indentation and
 * prefix-operator nesting, then skips parsing entirely when that exceeds the configured limit.
 * Parsing stops at the first syntax error and is also watched by a depth listener. After parsing,
 * a constant resolver scans the tree and a name-to-function index is built; both are handed to the
 * operator visitor, which walks the tree and then collects decorated task edges. Any exception
 * inside Analyze is logged and becomes an empty list, so callers never see a throw from it.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Tree;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

public sealed class AirflowDagAstAnalyzer
{
    private readonly string _hostname;
    private readonly IReadOnlyList<CustomOperatorLineageRule> _customRules;
    private readonly ILogger _logger;
    private readonly int _maxNestingDepth;

    /// <summary>
    /// maxNestingDepth must lie in 1..200 or an ArgumentOutOfRangeException is thrown; the same
    /// limit feeds both the pre-parse nesting check and the parse depth listener.
    /// </summary>
    public AirflowDagAstAnalyzer(string hostname, IReadOnlyList<CustomOperatorLineageRule> customRules, ILogger logger, int maxNestingDepth = 100)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxNestingDepth);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxNestingDepth, 200);

        _hostname = hostname;
        _customRules = customRules;
        _logger = logger;
        _maxNestingDepth = maxNestingDepth;
    }

    public IReadOnlyList<AirflowConditionalDependency> Analyze(string dagId, string pythonSource)
    {
        try
        {
            // Appends a newline when the source lacks one, so the last line is terminated like
            // every other line before lexing.
            var source = pythonSource.EndsWith('\n') ? pythonSource : pythonSource + "\n";

            var inputStream = new AntlrInputStream(source);
            var lexer = new Python3Lexer(inputStream);
            // Drops ANTLR's default console listener so lexing errors are not printed.
            lexer.RemoveErrorListeners();

            var tokenStream = new CommonTokenStream(lexer);
            // Lexes all tokens up front so the nesting guard can inspect the complete token list;
            // the parser below reuses this same filled stream.
            tokenStream.Fill();

            var nesting = PythonNestingGuard.Measure(source, tokenStream.GetTokens().ToList());
            if (nesting.Exceeds(_maxNestingDepth))
            {
                _logger.LogWarning(
                    "DAG {DagId} nesting (brackets {Brackets}, indentation {Indent}, operators {Operators}) exceeds limit {Limit}; skipping AST",
                    dagId,
                    nesting.MaxBracketDepth,
                    nesting.MaxIndentDepth,
                    nesting.MaxPrefixOperatorRun,
                    _maxNestingDepth);
                return Array.Empty<AirflowConditionalDependency>();
            }

            var parser = new Python3Parser(tokenStream);
            // The bail strategy throws on the first syntax error instead of recovering; that
            // exception ends in the general catch and yields an empty result.
            parser.ErrorHandler = new BailErrorStrategy();
            parser.RemoveErrorListeners();
            parser.AddErrorListener(new SilentErrorListener());
            // The depth listener bounds the tree depth while it is being built, complementing the
            // token-level check above.
            parser.AddParseListener(ParseDepthLimiter.ForNestingDepth(_maxNestingDepth));

            var tree = parser.file_input();

            // The resolver must scan before the visitor runs, because the visitor receives it to
            // look up constant values.
            var resolver = new ConstantResolver();
            resolver.Scan(tree);

            var callableIndex = BuildCallableIndex(tree);

            var visitor = new Parsing.OperatorAnalysisVisitor(resolver, _customRules, callableIndex);
            visitor.Visit(tree);
            visitor.CollectDecoratedTaskEdges(tree);

            return ConvertAndDedupe(visitor.Edges);
        }
        catch (ParseDepthExceededException exception)
        {
            _logger.LogWarning(
                "DAG {DagId} parse tree depth {Depth} exceeds limit {Limit}; skipping AST",
                dagId,
                exception.Depth,
                exception.Limit);
            return Array.Empty<AirflowConditionalDependency>();
        }
        catch (InsufficientExecutionStackException)
        {
            _logger.LogWarning(
                "DAG {DagId} parse tree is too deep to walk on the current thread stack; skipping AST",
                dagId);
            return Array.Empty<AirflowConditionalDependency>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AST analysis of DAG {DagId} failed; skipping conditional lineage for this DAG", dagId);
            return Array.Empty<AirflowConditionalDependency>();
        }
    }

    /// <summary>
    /// Runs the synchronous analysis on the thread pool; the token only keeps the work from
    /// starting and cannot interrupt a parse already in progress.
    /// </summary>
    public Task<IReadOnlyList<AirflowConditionalDependency>> AnalyzeAsync(string dagId, string pythonSource, CancellationToken ct = default) =>
        Task.Run(() => Analyze(dagId, pythonSource), ct);

    /// <summary>
    /// Maps each raw edge's keys and keeps the first occurrence of each combination of mapped
    /// endpoints, kind, condition flags, condition, branch label and dynamic flag. SourceLine is
    /// not part of that combination, so two edges that differ only in line number keep the first
    /// line seen. Keys are compared after mapping, so distinct raw keys that map to the same result
    /// are also merged.
    /// </summary>
    private IReadOnlyList<AirflowConditionalDependency> ConvertAndDedupe(IReadOnlyList<LineageEdgeInternal> rawEdges)
    {
        var seen = new HashSet<(string From, string To, string Kind, bool IsCond, string? Cond, string? Label, bool IsDyn)>();
        var result = new List<AirflowConditionalDependency>();

        foreach (var raw in rawEdges)
        {
            var fromKey = MapKey(raw.FromKey);
            var toKey = MapKey(raw.ToKey);

            var dedupKey = (fromKey, toKey, raw.EdgeType, raw.IsConditional, raw.ConditionalCondition, raw.ConditionalBranch, raw.IsDynamic);
            if (!seen.Add(dedupKey))
            {
                continue;
            }

            result.Add(new AirflowConditionalDependency
            {
                FromObjectKey = fromKey,
                ToObjectKey = toKey,
                EdgeKind = raw.EdgeType,
                IsConditional = raw.IsConditional,
                ConditionExpression = raw.ConditionalCondition,
                BranchLabel = raw.ConditionalBranch,
                IsDynamic = raw.IsDynamic,
                SourceLine = raw.SourceLine
            });
        }

        return result;
    }

    /// <summary>
    /// Splits at the first pipe: "dag|etl" with host "h1" becomes "dag|h1|etl", and
    /// "dataset|&lt;uri&gt;" becomes "dataset|h1|&lt;hash of uri&gt;". A key without a pipe, or
    /// with an unrecognised kind, is returned unchanged.
    /// </summary>
    private string MapKey(string visitorKey)
    {
        var pipeIndex = visitorKey.IndexOf('|', StringComparison.Ordinal);
        if (pipeIndex < 0)
        {
            return visitorKey;
        }

        var kind = visitorKey[..pipeIndex];
        var detail = visitorKey[(pipeIndex + 1)..];

        return kind switch
        {
            "dataset" => $"{AirflowEntityKey.Dataset.ShortName}|{_hostname}|{HashUri(detail)}",
            "task" => MapTaskKey(detail),
            "dag" => $"{AirflowEntityKey.Dag.ShortName}|{_hostname}|{detail}",
            _ => visitorKey
        };
    }

    /// <summary>
    /// Expects "dagId|taskId": "etl|load" with host "h1" becomes "task|h1|etl|load", and parts
    /// after the second are dropped. A detail without a pipe, such as "load", becomes "task|load"
    /// with no host.
    /// </summary>
    private string MapTaskKey(string detail)
    {
        var parts = detail.Split('|');
        return parts.Length switch
        {
            >= 2 => $"{AirflowEntityKey.Task.ShortName}|{_hostname}|{parts[0]}|{parts[1]}",
            _ => $"task|{detail}"
        };
    }

    private static string HashUri(string uri) => AirflowProcessor.GenerateUriHash(uri);

    /// <summary>
    /// Maps each function name anywhere in the module, nested ones included, to its definition;
    /// when a name is defined twice, the later definition in tree order wins.
    /// </summary>
    private static Dictionary<string, Python3Parser.FuncdefContext> BuildCallableIndex(Python3Parser.File_inputContext module)
    {
        var result = new Dictionary<string, Python3Parser.FuncdefContext>();
        CollectFuncdefs(module, result);
        return result;
    }

    private static void CollectFuncdefs(IParseTree node, Dictionary<string, Python3Parser.FuncdefContext> index)
    {
        // Throws InsufficientExecutionStackException before deep recursion can overflow the stack;
        // Analyze catches it and skips the DAG.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        if (node is Python3Parser.FuncdefContext funcDef)
        {
            var name = funcDef.name()?.GetText();
            if (name != null)
            {
                index[name] = funcDef;
            }
        }

        for (var i = 0; i < node.ChildCount; i++)
        {
            CollectFuncdefs(node.GetChild(i), index);
        }
    }

    /// <summary>
    /// Discards syntax error reports; errors still end parsing through the bail strategy.
    /// </summary>
    private sealed class SilentErrorListener : BaseErrorListener
    {
        public override void SyntaxError(TextWriter output, IRecognizer recognizer, IToken? offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException? e)
        {
        }
    }
}
