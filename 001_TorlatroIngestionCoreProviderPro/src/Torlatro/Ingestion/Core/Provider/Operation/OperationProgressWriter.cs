/*
 * Carries results from a running operation to a single consumer through an unbounded channel,
 * together with the logger the provider uses. It also collects confirmation callbacks, which
 * Confirm runs later.
 */
using System.Threading.Channels;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class OperationProgressWriter(IIngestionLogger logger)
{
    public Channel<QueryResult> Channel { get; } = System.Threading.Channels.Channel.CreateUnbounded<QueryResult>(new UnboundedChannelOptions()
    {
        SingleReader = true,
        SingleWriter = true
    });
    public IIngestionLogger Logger { get; } = logger;

    private readonly List<Action> _actions = new();
    private readonly List<Func<Task>> _asyncActions = new();

    public void AddConfirmAction(Action action) => _actions.Add(action);

    /// <summary>
    /// Asynchronous callbacks are kept in a separate list, so they always run after all synchronous
    /// ones, regardless of the order in which they were registered.
    /// </summary>
    public void AddConfirmAction(Func<Task> action) => _asyncActions.Add(action);

    public async Task Confirm()
    {
        foreach (var action in _actions)
        {
            action();
        }

        // Each async callback is awaited before the next one starts, so they run one at a time in
        // registration order.
        foreach (var func in _asyncActions)
        {
            await func();
        }
    }
}
