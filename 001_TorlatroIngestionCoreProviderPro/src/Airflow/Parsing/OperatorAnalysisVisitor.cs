/*
 * Walks an ANTLR parse tree of a Python file, finds Airflow operator calls and records lineage
 * edges between string keys for tasks, DAGs and datasets. The constructor takes a file-level
 * constant resolver, custom operator rules and an index of function definitions by name; the
 * instance is then visited, and CollectDecoratedTaskEdges can be called as a separate walk. Both
 * walks append to one shared edge list that Edges exposes. While visiting, three pieces of state
 * travel with the traversal: the enclosing DAG id, a stack of function-local assignments used to
 * follow variable names, and a stack of enclosing if conditions copied onto each edge. Operator
 * handlers read keyword arguments through the resolver and the local scopes, and they skip any
 * call that lacks a task_id or has no enclosing DAG.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Antlr4.Runtime.Tree;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Second-pass visitor that detects Airflow operator instantiations and extracts
/// lineage edges between tasks, DAGs, and datasets.
/// </summary>
internal sealed class OperatorAnalysisVisitor : Python3ParserBaseVisitor<object?>
{
    /// <summary>
    /// Holds the file-level constants, f-string resolution and the dataset table; this class only
    /// reads from it.
    /// </summary>
    private readonly ConstantResolver _resolver;
    /// <summary>
    /// Keyed by class name only, so two rules with the same ClassName collapse into one entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, CustomOperatorLineageRule> _customRules;
    /// <summary>
    /// Maps a function name to its definition so that a BranchPythonOperator's python_callable can
    /// be followed to its return statements.
    /// </summary>
    private readonly Dictionary<string, Python3Parser.FuncdefContext> _callableIndex;

    // DAG id of the enclosing `with DAG(...)` block or @dag-decorated function.
    private string? _currentDagId;

    /// <summary>
    /// Edges come out in traversal order and are never deduplicated, so the same call reached twice
    /// yields repeated edges.
    /// </summary>
    public IReadOnlyList<LineageEdgeInternal> Edges => _edges;
    private readonly List<LineageEdgeInternal> _edges = [];

    // Stack of local scopes (function body) — used for dereferencing function parameter variables.
    private readonly Stack<Dictionary<string, IParseTree>> _scopeStack = new();

    // Current if/else condition stack while traversing the AST.
    private readonly Stack<(string Condition, string Branch)> _ifStack = new();

    // The file-level constant resolver is not mutated; local scopes are layered on top.

    public OperatorAnalysisVisitor(ConstantResolver resolver,
        IReadOnlyList<CustomOperatorLineageRule> customRules,
        Dictionary<string, Python3Parser.FuncdefContext> callableIndex)
    {
        _resolver = resolver;
        _customRules = BuildCustomRuleMap(customRules);
        _callableIndex = callableIndex;
        // The base scope stays empty and is never popped, so the stack always has at least one
        // entry for Dereference to walk.
        _scopeStack.Push(new Dictionary<string, IParseTree>());
    }

    /// <summary>
    /// Rules with a blank ClassName are dropped, and a later rule replaces an earlier one with the
    /// same name; for example, two rules for "MyOperator" leave only the second.
    /// </summary>
    private static Dictionary<string, CustomOperatorLineageRule> BuildCustomRuleMap(
        IReadOnlyList<CustomOperatorLineageRule> rules)
    {
        var map = new Dictionary<string, CustomOperatorLineageRule>();
        foreach (var rule in rules)
        {
            // We use the ClassName as the key; full module path won't be in the AST.
            if (!string.IsNullOrWhiteSpace(rule.ClassName))
                map[rule.ClassName] = rule;
        }
        return map;
    }

    // ── Visitors ──────────────────────────────────────────────────────────────

    public override object? VisitChildren(IRuleNode node)
    {
        // Deeply nested source throws InsufficientExecutionStackException here rather than
        // overflowing the process stack during recursion.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        return base.VisitChildren(node);
    }

    public override object? VisitFuncdef(Python3Parser.FuncdefContext context)
    {
        // Check if this function has a @dag decorator
        string? localDagId = ResolveDagIdFromDecorators(context);

        // Push a local scope for this function's variable assignments so dereferencing
        // stays correct for self-contained definitions. We walk the function body for simple
        // assignments (expr_stmt with at least one '=').
        var localScope = new Dictionary<string, IParseTree>();
        // Collection happens before the body is visited, so a call can dereference a variable
        // assigned after it in the same body.
        CollectLocalAssignments(context, localScope);
        // The push comes before the visit so that Dereference, called from handlers deep in the
        // body, sees this function's locals first; the finally block keeps the scope stack
        // balanced if visiting throws.
        _scopeStack.Push(localScope);
        try
        {
            if (localDagId is not null)
            {
                // The outer DAG id is saved and put back so that a nested @dag function does not
                // leak its id into the code that follows it.
                var prevDagId = _currentDagId;
                _currentDagId = localDagId;
                base.VisitFuncdef(context);
                _currentDagId = prevDagId;
            }
            else
            {
                base.VisitFuncdef(context);
            }
        }
        finally
        {
            _scopeStack.Pop();
        }
        return null;
    }

    /// <summary>
    /// Only the blocks are visited here, not the test expressions, so an operator call written
    /// inside a condition is not dispatched.
    /// </summary>
    public override object? VisitIf_stmt(Python3Parser.If_stmtContext context)
    {
        // if_stmt : 'if' test ':' block ('elif' test ':' block)* ('else' ':' block)?
        var tests = context.test();
        var blocks = context.block();

        // A parse without tests or blocks falls back to the default traversal, with no condition
        // recorded.
        if (tests.Length == 0 || blocks.Length == 0)
            return base.VisitIf_stmt(context);

        // Handle if branch condition
        _ifStack.Push((PyAstHelpers.RenderSource(tests[0]), "if"));
        // Handlers read only the top of this stack, so in nested ifs the innermost condition wins
        // and outer ones are not combined.
        Visit(blocks[0]);
        _ifStack.Pop();

        // Handle elif branches — each gets its own condition
        for (int i = 1; i < tests.Length; i++)
        {
            // Each elif is recorded with its own test text and the branch label "if"; earlier
            // tests in the chain are not carried along.
            _ifStack.Push((PyAstHelpers.RenderSource(tests[i]), "if"));
            Visit(blocks[i]);
            _ifStack.Pop();
        }

        // Handle else branch (no condition — negation)
        if (blocks.Length > tests.Length)
        {
            // The else entry carries the text of the last test in the chain with the label "else";
            // for `if a: … elif b: … else: …` the else block is tagged ("b", "else").
            var lastIfCondition = PyAstHelpers.RenderSource(tests[^1]);
            _ifStack.Push((lastIfCondition, "else"));
            Visit(blocks[^1]);
            _ifStack.Pop();
        }

        return null;
    }

    /// <summary>
    /// A with statement that creates a DAG sets the current DAG id for its body and restores the
    /// previous id afterward; any other with statement is visited unchanged.
    /// </summary>
    public override object? VisitWith_stmt(Python3Parser.With_stmtContext context)
    {
        // Handle: with DAG(dag_id="my_dag") as dag:
        var dagId = ResolveDagIdFromWithContext(context);
        if (dagId is not null)
        {
            var prevDagId = _currentDagId;
            _currentDagId = dagId;
            base.VisitWith_stmt(context);
            _currentDagId = prevDagId;
            return null;
        }
        base.VisitWith_stmt(context);
        return null;
    }

    /// <summary>
    /// Each call-like atom expression is checked for an operator, and then its children are still
    /// visited, so operators nested in arguments are found too.
    /// </summary>
    public override object? VisitAtom_expr(Python3Parser.Atom_exprContext context)
    {
        // Detect operator, sensor and custom operator calls
        string? className;
        Python3Parser.ArglistContext? args;
        bool isPartialFlag = false;
        // For `SomeOperator.partial(...).expand(...)`, the class name and argument list come from
        // the partial call, and the call is flagged dynamic.
        if (PyAstHelpers.IsPartialExpand(context, out var partialArgList, out var innerName))
        {
            className = innerName!;
            args = partialArgList;
            isPartialFlag = true;
        }
        else
        {
            className = PyAstHelpers.GetCalleeName(context);
            args = PyAstHelpers.GetCallArgs(context);
        }

        // Custom rule names are matched even when they do not end in "Operator"; anything else is
        // left alone.
        if (className is not null && (className.EndsWith("Operator") || className == "ExternalTaskSensor" || _customRules.ContainsKey(className)))
        {
            DispatchOperator(className, args, context, isPartialFlag);
        }

        return base.VisitAtom_expr(context);
    }

    // ── Operator dispatch ─────────────────────────────────────────────────────

    private void DispatchOperator(string className, Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr, bool isDynamic)
    {
        // These four fixed cases are checked before custom rules, so a custom rule with one of
        // these class names is never applied.
        switch (className)
        {
            case "TriggerDagRunOperator":
                HandleTriggerDag(args, atomExpr, isDynamic);
                return;
            case "ExternalTaskSensor":
                HandleExternalSensor(args, atomExpr);
                return;
            case "BranchPythonOperator":
                HandleBranchOperator(args, atomExpr);
                return;
            case "ShortCircuitOperator":
                HandleShortCircuit(args, atomExpr);
                return;
        }

        // A custom rule takes precedence over the generic inlets/outlets handling for its class.
        if (_customRules.TryGetValue(className, out var customRule))
        {
            HandleCustomOperator(args, atomExpr, customRule);
            return;
        }

        // Generic operator — extract inlets/outlets
        HandleGenericOperatorInlets(args, atomExpr);
    }

    /// <summary>
    /// Emits one edge from the triggering task to the whole target DAG; for example, task_id "fire"
    /// in DAG "a" with trigger_dag_id "b" gives "task|a|fire" → "dag|b".
    /// </summary>
    private void HandleTriggerDag(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr, bool isDynamic)
    {
        var taskId = GetKwargString(args, "task_id");
        var targetDagId = GetKwargString(args, "trigger_dag_id");
        if (taskId is null || targetDagId is null || _currentDagId is null)
            return;

        var (cond, branch) = TopIfContext();
        _edges.Add(new LineageEdgeInternal(
            TaskKey(_currentDagId, taskId), DagKey(targetDagId),
            EdgeType: "trigger_dag",
            IsConditional: cond is not null,
            ConditionalCondition: cond,
            ConditionalBranch: branch,
            IsDynamic: isDynamic,
            SourceLine: atomExpr.Start.Line));
    }

    /// <summary>
    /// The edge runs from the sensing task to what it waits on: a task key when external_task_id
    /// resolves, otherwise the whole external DAG.
    /// </summary>
    private void HandleExternalSensor(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr)
    {
        var taskId = GetKwargString(args, "task_id");
        var targetDagId = GetKwargString(args, "external_dag_id");
        var targetTaskId = GetKwargString(args, "external_task_id");

        if (taskId is null || targetDagId is null || _currentDagId is null)
            return;

        var (cond, branch) = TopIfContext();
        var toKey = targetTaskId is not null ? TaskKey(targetDagId, targetTaskId) : DagKey(targetDagId);
        _edges.Add(new LineageEdgeInternal(
            TaskKey(_currentDagId, taskId), toKey,
            EdgeType: "external_task_sensor",
            IsConditional: cond is not null,
            ConditionalCondition: cond,
            ConditionalBranch: branch,
            SourceLine: atomExpr.Start.Line));
    }

    /// <summary>
    /// python_callable must be a bare function name found in the callable index; each string
    /// constant that function returns becomes a branch edge to the task with that id in the current
    /// DAG.
    /// </summary>
    private void HandleBranchOperator(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr)
    {
        var taskId = GetKwargString(args, "task_id");
        var pythonCallable = GetKwargName(args, "python_callable");
        if (taskId is null || _currentDagId is null || pythonCallable is null)
            return;

        // Look up the callable's return statements and map each branch target
        if (!_callableIndex.TryGetValue(pythonCallable, out var fn))
            return;

        // Collect return statement string constants and their conditions
        var returns = AnalyzeBranchCallable(fn);
        // Only the condition of the enclosing if is taken; the branch label comes from the
        // callable's own return analysis.
        var parentCondition = TopIfContext().Item1;

        foreach (var (targetTaskId, condition, branch) in returns)
        {
            // Empty parts are dropped before joining; for example, a parent condition "env ==
            // 'prod'" and a return condition "x > 1" give "env == 'prod' AND x > 1". With neither,
            // the condition becomes null while IsConditional stays true.
            var combinedCondition = string.Join(" AND ", new[] { parentCondition, condition }
                .Where(s => !string.IsNullOrEmpty(s)));
            _edges.Add(new LineageEdgeInternal(
                TaskKey(_currentDagId, taskId),
                TaskKey(_currentDagId, targetTaskId),
                EdgeType: "branch",
                IsConditional: true,
                ConditionalCondition: string.IsNullOrEmpty(combinedCondition) ? null : combinedCondition,
                ConditionalBranch: branch,
                SourceLine: atomExpr.Start.Line));
        }
    }

    /// <summary>
    /// Points at the fixed placeholder target "&lt;all_downstream&gt;" and is always marked
    /// conditional, even outside any if, with the condition and branch taken from the if stack when
    /// present.
    /// </summary>
    private void HandleShortCircuit(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr)
    {
        var taskId = GetKwargString(args, "task_id");
        if (taskId is null || _currentDagId is null) return;
        var (cond, branch) = TopIfContext();
        _edges.Add(new LineageEdgeInternal(
            TaskKey(_currentDagId, taskId), "<all_downstream>",
            EdgeType: "short_circuit",
            IsConditional: true,
            ConditionalCondition: cond,
            ConditionalBranch: branch,
            SourceLine: atomExpr.Start.Line));
    }

    /// <summary>
    /// Each configured inlet or outlet kwarg path can yield several datasets, and each one gets its
    /// own edge that shares the call's if context and line.
    /// </summary>
    private void HandleCustomOperator(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr,
        CustomOperatorLineageRule rule)
    {
        var taskId = GetKwargString(args, "task_id");
        if (taskId is null || _currentDagId is null) return;

        var taskKey = TaskKey(_currentDagId, taskId);
        var (cond, branch) = TopIfContext();

        // Process inlet kwargs (dot-path support)
        foreach (var inletKwarg in rule.InletKwargs)
        {
            // Inlet edges run from the dataset to the task, and outlet edges run from the task to
            // the dataset.
            var datasets = ResolveDotPath(args, inletKwarg);
            foreach (var ds in datasets)
                _edges.Add(new LineageEdgeInternal(DatasetKey(ds), taskKey,
                    EdgeType: "custom_operator_inlet",
                    IsConditional: cond is not null, ConditionalCondition: cond,
                    ConditionalBranch: branch, SourceLine: atomExpr.Start.Line));
        }

        // Process outlet kwargs (dot-path support)
        foreach (var outletKwarg in rule.OutletKwargs)
        {
            var datasets = ResolveDotPath(args, outletKwarg);
            foreach (var ds in datasets)
                _edges.Add(new LineageEdgeInternal(taskKey, DatasetKey(ds),
                    EdgeType: "custom_operator_outlet",
                    IsConditional: cond is not null, ConditionalCondition: cond,
                    ConditionalBranch: branch, SourceLine: atomExpr.Start.Line));
        }
    }

    /// <summary>
    /// Generic operators contribute edges only through literal inlets/outlets kwargs, and these
    /// edges are never marked conditional, whatever if block encloses the call.
    /// </summary>
    private void HandleGenericOperatorInlets(Python3Parser.ArglistContext? args,
        Python3Parser.Atom_exprContext atomExpr)
    {
        var taskId = GetKwargString(args, "task_id");
        if (taskId is null || _currentDagId is null) return;

        var taskKey = TaskKey(_currentDagId, taskId);

        foreach (var ds in ExtractKwargDatasetList(args, "inlets"))
            _edges.Add(new LineageEdgeInternal(DatasetKey(ds), taskKey, "inlet",
                IsConditional: false, ConditionalCondition: null, ConditionalBranch: null,
                SourceLine: atomExpr.Start.Line));

        foreach (var ds in ExtractKwargDatasetList(args, "outlets"))
            _edges.Add(new LineageEdgeInternal(taskKey, DatasetKey(ds), "outlet",
                IsConditional: false, ConditionalCondition: null, ConditionalBranch: null,
                SourceLine: atomExpr.Start.Line));
    }

    // ── TaskFlow decorator support ────────────────────────────────────────────

    /// <summary>
    /// Walks the module and emits inlet/outlet edges for @task decorated functions
    /// inside @dag decorated functions.
    /// </summary>
    public void CollectDecoratedTaskEdges(Python3Parser.File_inputContext module)
    {
        // Runs independently of Visit, starting with no DAG id; its edges join the same list as
        // those from the visitor pass.
        WalkForDecoratedTasks(module, null);
    }

    private void WalkForDecoratedTasks(IParseTree node, string? parentDagId)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        var dagId = parentDagId;

        if (node is Python3Parser.FuncdefContext funcdef)
        {
            var decoratedDagId = ResolveDagIdFromDecorators(funcdef);
            if (decoratedDagId is not null)
                dagId = decoratedDagId;
            else
                EmitDecoratedTaskEdges(funcdef, dagId);
        }

        // The walk recurses into every child, including nested functions, so @task functions
        // defined inside an @dag function inherit its id.
        for (int i = 0; i < node.ChildCount; i++)
            WalkForDecoratedTasks(node.GetChild(i), dagId);
    }

    private void EmitDecoratedTaskEdges(Python3Parser.FuncdefContext funcdef, string? dagId)
    {
        if (dagId is null) return;

        // Check for @task decorator
        var decoratedParent = funcdef.Parent as Python3Parser.DecoratedContext;
        if (decoratedParent is null) return;

        var decorators = decoratedParent.decorators()?.decorator();
        if (decorators is null) return;

        foreach (var dec in decorators)
        {
            var parts = dec.dotted_name()?.name();
            // Only the last dotted part is compared, so `@task` and `@airflow.task` match, while
            // `@task.python` (last part "python") does not.
            if (parts is null || parts.Length == 0 || parts[^1].GetText() != "task") continue;

            var args = dec.arglist();
            var taskKey = TaskKey(dagId, funcdef.name().GetText());

            foreach (var ds in ExtractKwargDatasetList(args, "inlets"))
                _edges.Add(new LineageEdgeInternal(DatasetKey(ds), taskKey, "inlet",
                    IsConditional: false, ConditionalCondition: null, ConditionalBranch: null,
                    SourceLine: dec.Start.Line));

            foreach (var ds in ExtractKwargDatasetList(args, "outlets"))
                _edges.Add(new LineageEdgeInternal(taskKey, DatasetKey(ds), "outlet",
                    IsConditional: false, ConditionalCondition: null, ConditionalBranch: null,
                    SourceLine: dec.Start.Line));
        }
    }

    // ── Branch callable analysis ───────────────────────────────────────────────

    private IEnumerable<(string TargetTaskId, string? Condition, string Branch)> AnalyzeBranchCallable(
        Python3Parser.FuncdefContext fn)
    {
        // Collects (target task id, condition, branch label) for each return of a string constant
        // in the callable's body.
        var results = new List<(string, string?, string)>();
        WalkReturns(fn.block(), null, null, results);
        return results;
    }

    private void WalkReturns(IParseTree node, string? condition, string? branch,
        List<(string TargetTaskId, string? Condition, string Branch)> results)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Returns inside nested functions belong to those functions, so the walk stops at them.
        if (node is Python3Parser.FuncdefContext) return; // Don't follow nested functions

        if (node is Python3Parser.Return_stmtContext ret)
        {
            // Returns whose value is not a single string constant, such as lists or variables,
            // produce nothing; a return outside any if gets the label "implicit".
            var value = ret.testlist() is { } tl ? PyAstHelpers.ExtractStringConstant(tl) : null;
            if (value is not null)
                results.Add((value, condition, branch ?? "implicit"));
            return;
        }

        // Track if/elif/else to derive conditions
        if (node is Python3Parser.If_stmtContext ifCtx)
        {
            var tests = ifCtx.test();
            var blocks = ifCtx.block();

            // Each block is walked with only its own test as the condition, which replaces any
            // enclosing one; in `if a: if b: return "x"` the result is ("x", "b", "if").
            for (int i = 0; i < tests.Length && i < blocks.Length; i++)
            {
                var cond = PyAstHelpers.RenderSource(tests[i]);
                WalkReturns(blocks[i], cond, "if", results);
            }

            // As in VisitIf_stmt, an else block reuses the last test's text with the label "else".
            if (tests.Length > 0 && blocks.Length > tests.Length)
            {
                var elseCond = PyAstHelpers.RenderSource(tests[^1]);
                WalkReturns(blocks[^1], elseCond, "else", results);
            }
            return;
        }

        for (int i = 0; i < node.ChildCount; i++)
            WalkReturns(node.GetChild(i), condition, branch, results);
    }

    // ── Kwarg helpers ─────────────────────────────────────────────────────────

    private string? GetKwargString(Python3Parser.ArglistContext? args, string kwargName)
    {
        // Resolution order is string literal, then f-string, then a bare name looked up in the
        // file-level scalar table and turned into a string; for example, task_id=TASK with TASK =
        // "load" gives "load". Local function scopes are not consulted here.
        var expr = PyAstHelpers.GetKwargValue(args, kwargName);
        if (expr is null) return null;

        // Try direct string constant
        var val = PyAstHelpers.ExtractStringConstant(expr);
        if (val is not null) return val;

        // Try f-string
        var fVal = _resolver.ResolveFString(expr);
        if (fVal is not null) return fVal;

        // Try variable reference → resolve from constant table
        var varName = PyAstHelpers.AsName(expr);
        if (varName is not null && _resolver.Scalars.TryGetValue(varName, out var resolved))
        {
            return resolved?.ToString();
        }

        return null;
    }

    /// <summary>
    /// Gives the identifier only when the kwarg value is a plain name; calls, attributes and
    /// literals give null.
    /// </summary>
    private string? GetKwargName(Python3Parser.ArglistContext? args, string kwargName)
        => PyAstHelpers.AsName(PyAstHelpers.GetKwargValue(args, kwargName));

    /// <summary>
    /// This is a lazy iterator, so nothing is read until the caller enumerates it.
    /// </summary>
    private IEnumerable<DatasetRef> ExtractKwargDatasetList(Python3Parser.ArglistContext? args, string kwargName)
    {
        var expr = PyAstHelpers.GetKwargValue(args, kwargName);
        if (expr is null) yield break;

        foreach (var ds in DatasetsInExpr(expr))
            yield return ds;
    }

    /// <summary>
    /// Tries a list or tuple literal (recursing into each element), then a list comprehension, then
    /// a name in the dataset table, then a Dataset or to_lineage call; the first shape that matches
    /// decides the result.
    /// </summary>
    private IEnumerable<DatasetRef> DatasetsInExpr(IParseTree expr)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // List/tuple literal
        if (IsListOrTupleLiteral(expr, out var elements))
        {
            foreach (var element in elements)
                foreach (var ds in DatasetsInExpr(element))
                    yield return ds;
            yield break;
        }

        // List comprehension: [ds.uri for ds in dag.inlets]
        if (TryGetListComp(expr, out var listCompElt, out var iterTarget, out var iterSource))
        {
            foreach (var ds in DatasetsInListComp(listCompElt!, iterSource!))
                yield return ds;
            yield break;
        }

        // Name → variable reference
        var name = PyAstHelpers.AsName(expr);
        // A name is looked up only in the dataset table; a scalar or local variable with that name
        // is not followed here.
        if (name is not null && _resolver.Datasets.TryGetValue(name, out var resolvedDs))
        {
            yield return resolvedDs;
            yield break;
        }

        // Dataset("uri") call
        var atomExpr = PyAstHelpers.UnwrapAtomExpr(expr);
        if (atomExpr is not null)
        {
            var ds = DatasetFromCall(atomExpr);
            if (ds is not null) yield return ds;
        }
    }

    /// <summary>
    /// Dataset(...) calls are resolved by the resolver. A to_lineage(x) call whose first argument
    /// is positional and names a known dataset becomes an OpenLineage reference built from that
    /// dataset's namespace (or "") and its name (or its URI when the name is null).
    /// </summary>
    private DatasetRef? DatasetFromCall(Python3Parser.Atom_exprContext call)
    {
        var callee = PyAstHelpers.GetCalleeName(call);
        if (callee == "Dataset")
            return _resolver.ResolveDatasetCall(call);

        if (callee == "to_lineage")
        {
            var callArgs = PyAstHelpers.GetCallArgs(call);
            if (callArgs is not null && callArgs.argument().Length > 0)
            {
                var firstArg = callArgs.argument()[0];
                if (!PyAstHelpers.TryGetArgumentKwargName(firstArg, out _))
                {
                    var argName = PyAstHelpers.AsName(firstArg.test()[0]);
                    if (argName is not null && _resolver.Datasets.TryGetValue(argName, out var baseDs))
                    {
                        return DatasetRef.FromOpenLineageDataset(baseDs.Namespace ?? "", baseDs.Name ?? baseDs.Uri);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only the iterable is resolved, and it must be a bare name whose scalar value is an object[]
    /// or List&lt;object&gt;. Each string item that names a known dataset is yielded, converted to
    /// OpenLineage form when the element expression is a to_lineage call; for example, TABLES =
    /// ["a", "b"] in `[to_lineage(t) for t in TABLES]` yields two converted references.
    /// </summary>
    private IEnumerable<DatasetRef> DatasetsInListComp(IParseTree elt, IParseTree iterSource)
    {
        // Very limited: resolve the iterable variable to a list of names
        var srcVar = PyAstHelpers.AsName(iterSource);
        if (srcVar is null) yield break;

        if (!_resolver.Scalars.TryGetValue(srcVar, out var listVal)) yield break;

        // Any other collection type falls to null here and yields nothing.
        var items = listVal as object[] ?? (listVal as List<object>) as IEnumerable<object>;
        if (items is null) yield break;

        bool isToLineage = PyAstHelpers.UnwrapAtomExpr(elt) is { } eltAtom && PyAstHelpers.GetCalleeName(eltAtom) == "to_lineage";

        foreach (var item in items)
        {
            if (item is string name && _resolver.Datasets.TryGetValue(name, out var ds))
            {
                if (isToLineage)
                    yield return DatasetRef.FromOpenLineageDataset(ds.Namespace ?? "", ds.Name ?? ds.Uri);
                else
                    yield return ds;
            }
        }
    }

    // ── Dot-path kwargs ───────────────────────────────────────────────────────

    private IEnumerable<DatasetRef> ResolveDotPath(Python3Parser.ArglistContext? args, string path)
    {
        // e.g. "params.input_tables" → args kwarg "params" → call kwarg "input_tables"
        var parts = path.Split('.');
        // The first segment names a kwarg of the operator call, and each further segment names a
        // keyword inside the call found at the previous step; for "params.input_tables",
        // `params=dict(input_tables=[...])` reaches the list.
        var rootKwarg = parts[0];
        var expr = PyAstHelpers.GetKwargValue(args, rootKwarg);
        if (expr is null) yield break;

        for (int i = 1; i < parts.Length; i++)
        {
            // Dereference expr to a call expression: params = dict(key=value)
            expr = Dereference(expr);
            // Dereferencing lets a segment pass through a local variable, such as `params=p` where
            // the enclosing function assigned `p = dict(...)`.
            var atom = PyAstHelpers.UnwrapAtomExpr(expr);
            if (atom is null) yield break;

            // Find the keyword argument matching the path part
            var a2 = PyAstHelpers.GetCallArgs(atom);
            if (a2 is null) yield break;

            IParseTree? currentFieldExpr = null;
            foreach (var arg in a2.argument())
            {
                if (PyAstHelpers.TryGetArgumentKwargName(arg, out var kw) && kw == parts[i])
                {
                    // For a keyword argument, test()[0] is the keyword and test()[1] is its value.
                    currentFieldExpr = arg.test()[1];
                    break;
                }
            }
            if (currentFieldExpr is null) yield break;

            expr = currentFieldExpr;
        }

        // The final value is dereferenced once more, so a leaf that names a local variable still
        // reaches its list or Dataset call.
        expr = Dereference(expr);
        if (expr is null) yield break;

        foreach (var ds in DatasetsInExpr(expr))
            yield return ds;
    }

    /// <summary>
    /// Resolves a name one level only, searching the innermost function scope first because Stack
    /// enumerates from the top; an unmatched name, or an expression that is not a name, is returned
    /// unchanged.
    /// </summary>
    private IParseTree? Dereference(IParseTree expr)
    {
        var name = PyAstHelpers.AsName(expr);
        if (name is null) return expr;

        // Search scope stack from innermost to outermost
        foreach (var scope in _scopeStack)
        {
            if (scope.TryGetValue(name, out var resolved))
                return resolved;
        }
        return expr; // Give up — return the name expression itself
    }

    // ── Scope collection ──────────────────────────────────────────────────────

    private void CollectLocalAssignments(Python3Parser.FuncdefContext fn,
        Dictionary<string, IParseTree> outScope)
    {
        // Only top-level simple statements of the body are scanned, so assignments inside if, for
        // or with blocks are not recorded.
        var block = fn.block();
        if (block is null) return;

        foreach (var stmt in block.stmt())
        {
            var simpleStmts = stmt.simple_stmts();
            if (simpleStmts is null) continue;
            foreach (var simpleStmt in simpleStmts.simple_stmt())
            {
                var exprStmt = simpleStmt.expr_stmt();
                if (exprStmt is null || exprStmt.ASSIGN().Length == 0) continue;
                var testlists = exprStmt.testlist_star_expr();
                if (testlists.Length < 2) continue;
                // In a chained assignment such as `a = b = x`, only `a` is recorded, bound to `x`;
                // a later assignment to the same name replaces an earlier one.
                var lhs = PyAstHelpers.AsName(testlists[0]);
                if (lhs is null) continue;
                outScope[lhs] = testlists[^1];
            }
        }
    }

    // ── if-stack context ──────────────────────────────────────────────────────

    private (string? Condition, string? Branch) TopIfContext()
    {
        // Gives the innermost condition and branch, or two nulls outside any if.
        if (_ifStack.Count == 0) return (null, null);
        var (cond, branch) = _ifStack.Peek();
        return (cond, branch);
    }

    // ── Decorator detection ───────────────────────────────────────────────────

    /// <summary>
    /// Returns the dag_id if funcdef is decorated with @dag(dag_id="...")
    /// </summary>
    private string? ResolveDagIdFromDecorators(Python3Parser.FuncdefContext funcdef)
    {
        // Uses the first decorator whose last dotted part is "dag" and returns its dag_id kwarg;
        // if that kwarg does not resolve, the result is null and later decorators are not checked.
        var decoratedParent = funcdef.Parent as Python3Parser.DecoratedContext;
        if (decoratedParent is null) return null;

        var decorators = decoratedParent.decorators()?.decorator();
        if (decorators is null) return null;

        foreach (var dec in decorators)
        {
            var nameParts = dec.dotted_name()?.name();
            if (nameParts is null || nameParts.Length == 0) continue;
            var decName = nameParts[^1].GetText();
            if (decName != "dag") continue;

            var args = dec.arglist();
            return GetKwargString(args, "dag_id");
        }
        return null;
    }

    private string? ResolveDagIdFromWithContext(Python3Parser.With_stmtContext withCtx)
    {
        // Takes the first with item that calls DAG and yields an id, from the dag_id kwarg or else
        // from a leading positional string literal; for example, `with DAG("etl") as d:` gives
        // "etl".
        foreach (var item in withCtx.with_item())
        {
            var atom = PyAstHelpers.UnwrapAtomExpr(item.test());
            if (atom is null || PyAstHelpers.GetCalleeName(atom) != "DAG") continue;

            var args = PyAstHelpers.GetCallArgs(atom);
            var dagId = GetKwargString(args, "dag_id");
            if (dagId is null && args is not null && args.argument().Length > 0)
            {
                var firstArg = args.argument()[0];
                if (!PyAstHelpers.TryGetArgumentKwargName(firstArg, out _))
                {
                    dagId = PyAstHelpers.ExtractStringConstant(firstArg.test()[0]);
                }
            }
            if (dagId is not null) return dagId;
        }
        return null;
    }

    // ── List literal detection ────────────────────────────────────────────────

    private static bool IsListOrTupleLiteral(IParseTree expr, out List<IParseTree> elements)
    {
        // Single-child wrapper rules are stripped down to the atom. Bracket and paren atoms count
        // as literals, an empty one counts as a literal with no elements, and only TestContext
        // children are kept, so commas and star expressions are left out.
        elements = [];

        // Unwrap singleton wrapper rules (testlist_star_expr, test, or_test, etc.)
        IParseTree current = expr;
        while (current is not null && current.ChildCount == 1)
            current = current.GetChild(0);

        if (current is not Python3Parser.AtomContext atom) return false;
        bool isBracket = atom.OPEN_BRACK() is not null;
        bool isParen = atom.OPEN_PAREN() is not null;
        if (!isBracket && !isParen) return false;

        var tc = atom.testlist_comp();
        if (tc is null) return true; // empty list/tuple

        if (tc.comp_for() is not null) return false; // list comprehension, not a literal

        foreach (var child in tc.children)
        {
            if (child is Python3Parser.TestContext t)
                elements.Add(t);
        }
        return true;
    }

    /// <summary>
    /// Uses the same unwrapping as the literal check. The first child of testlist_comp is the
    /// element expression, and the comp_for gives the loop target and the iterable.
    /// </summary>
    private static bool TryGetListComp(IParseTree expr, out IParseTree? elt,
        out IParseTree? iterTarget, out IParseTree? iterSource)
    {
        elt = iterTarget = iterSource = null;

        IParseTree current = expr;
        while (current is not null && current.ChildCount == 1)
            current = current.GetChild(0);

        if (current is not Python3Parser.AtomContext atom) return false;

        var tc = atom.testlist_comp();
        var compFor = tc?.comp_for();
        if (tc is null || compFor is null) return false;

        elt = tc.GetChild(0);
        iterTarget = compFor.exprlist();
        iterSource = compFor.or_test();
        return true;
    }

    // ── Key generation ────────────────────────────────────────────────────────

    private static string TaskKey(string dagId, string taskId) => $"task|{dagId}|{taskId}";
    /// <summary>
    /// Keys are prefixed by kind and separated by pipes, so a task, a DAG and a dataset with the
    /// same text stay distinct; TaskKey("etl", "load") gives "task|etl|load".
    /// </summary>
    private static string DagKey(string dagId) => $"dag|{dagId}";
    /// <summary>
    /// Only the URI goes into the key, so dataset refs that share a URI map to the same node.
    /// </summary>
    private static string DatasetKey(DatasetRef ds) => $"dataset|{ds.Uri}";
}
