using Grpc.Core;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// One per pass, shared by the lineage streams of all projects.
///
/// Two scopes: endpoint-wide statuses open the breaker for every project and
/// cancel the pass, while <see cref="StatusCode.PermissionDenied"/> only opens it
/// for the project that keeps receiving it.
/// </summary>
internal sealed class LineageCircuitBreaker : IDisposable
{
    readonly object _gate = new();
    readonly int _threshold;
    // Once any call in the pass has succeeded, the endpoint-wide streak must reach
    // this multiple of the threshold before the breaker opens (Unauthenticated excepted).
    internal const int ReachableThresholdFactor = 5;
    readonly int _reachableThreshold;
    bool _anySuccess;
    bool _openedAfterSuccess;
    readonly CancellationTokenSource _cts;

    int _globalConsecutive;
    StatusCode? _globalOpen;
    readonly Dictionary<string, int> _projectConsecutive = new(StringComparer.Ordinal);
    readonly Dictionary<string, StatusCode> _projectOpen = new(StringComparer.Ordinal);

    public LineageCircuitBreaker(int threshold, CancellationToken ct)
    {
        // A threshold of zero or below is raised to one, so the first breaker failure opens the
        // scope. With threshold 3 the reachable threshold is 15.
        _threshold = Math.Max(1, threshold);
        _reachableThreshold = _threshold * ReachableThresholdFactor;
        // Linked to the caller's token, so the pass is cancelled either by the caller or by the
        // endpoint breaker tripping.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    // True when the endpoint-wide breaker opened after at least one success in this pass.
    public bool OpenedAfterSuccess { get { lock (_gate) return _openedAfterSuccess; } }

    public CancellationToken Token => _cts.Token;

    public StatusCode? GlobalOpenStatus { get { lock (_gate) return _globalOpen; } }

    public IReadOnlyDictionary<string, StatusCode> OpenProjects
    { get { lock (_gate) return new Dictionary<string, StatusCode>(_projectOpen, StringComparer.Ordinal); } }

    // Statuses that say something about the endpoint as a whole rather than one project.
    public static bool IsEndpointWide(StatusCode status) => status is
        StatusCode.DeadlineExceeded
        or StatusCode.Unavailable
        or StatusCode.Unauthenticated;

    public static bool IsProjectWide(StatusCode status) => status is
        StatusCode.PermissionDenied;

    // Everything else is an input-specific rejection: reported, but not grounds to
    // stop dialing the endpoint.
    public static bool IsBreakerStatus(StatusCode status) => IsEndpointWide(status) || IsProjectWide(status);

    public bool IsOpen(string project)
    {
        lock (_gate) return _globalOpen is not null || _projectOpen.ContainsKey(project);
    }

    public void RecordSuccess(string project)
    {
        // Any success resets the endpoint streak, not only that project's, because a success
        // proves the endpoint itself answers.
        lock (_gate) { _globalConsecutive = 0; _projectConsecutive[project] = 0; _anySuccess = true; }
    }

    public void RecordFailure(string project, StatusCode status)
    {
        var tripEndpoint = false;
        lock (_gate)
        {
            if (IsEndpointWide(status))
            {
                _globalConsecutive++;
                // Unauthenticated keeps the low threshold even after a success, presumably because
                // a success does not offset failing credentials.
                var threshold = _anySuccess && status is not StatusCode.Unauthenticated
                    ? _reachableThreshold : _threshold;
                // Only the first trip records the status and cancels; later failures keep counting
                // but never reopen or cancel again.
                if (_globalOpen is null && _globalConsecutive >= threshold)
                {
                    _globalOpen = status;
                    _openedAfterSuccess = _anySuccess;
                    tripEndpoint = true;
                }
            }
            else if (IsProjectWide(status))
            {
                var opened = _projectConsecutive.GetValueOrDefault(project) + 1;
                _projectConsecutive[project] = opened;
                // TryAdd keeps the status that first opened the project; project breakers never
                // close within a pass.
                if (opened >= _threshold) _projectOpen.TryAdd(project, status);
            }
        }
        // Cancel outside the gate: callbacks registered on the token run synchronously
        // inside Cancel() and may take the same lock.
        if (tripEndpoint) _cts.Cancel();
    }

    public void Dispose() => _cts.Dispose();
}
