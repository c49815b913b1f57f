
/*
 * Spaces out retries with a growing delay table and caps the total wait. Delays are 0.5 s, 1 s, 2
 * s, 5 s and then the maximum, capped at 20 seconds. The waited total accumulates on the instance
 * across calls.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

public class MicrosoftFabricRetryPolicy
{
    private readonly TimeSpan[] _delays;

    private readonly TimeSpan _maxWait;
    private TimeSpan _waitSum = TimeSpan.Zero;
    public readonly int MaxRetries;
    public const int DefaultMaxWaitTime = 20;


    public MicrosoftFabricRetryPolicy(int? maxWaitSeconds = null)
    {
        var maxWait = maxWaitSeconds ?? DefaultMaxWaitTime;

        // Larger requests are cut to DefaultMaxWaitTime: passing 60 still gives a 20 second
        // maximum.
        _maxWait = TimeSpan.FromSeconds(Math.Min(maxWait, DefaultMaxWaitTime));

        _delays =
        [
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            _maxWait,
        ];

        MaxRetries = _delays.Length;
    }

    public async Task WaitAsync(int attempt, HttpResponseMessage? response)
    {
        if (attempt >= MaxRetries)
        {
            return;
        }

        TimeSpan delay;

        // Attempt 4 uses Retry-After when positive, else the maximum.
        if (attempt == MaxRetries - 1)
        {
            // On final attempt, honor server's retry-after hint but cap it by max wait budget.
            var serverRequestedDelay = response?.Headers.RetryAfter?.Delta;
            delay = serverRequestedDelay is { } requestedDelay && requestedDelay > TimeSpan.Zero
                ? requestedDelay
                : _maxWait;

            if (delay > _maxWait)
            {
                delay = _maxWait;
            }
        }
        else
        {
            delay = _delays[attempt];
        }

        // Respect total delay budget
        if (delay >= _maxWait)
        {
            delay = _maxWait - _waitSum;
        }

        if (delay <= TimeSpan.Zero)
        {
            return;
        }

        _waitSum = _waitSum.Add(delay);
        await Task.Delay(delay);
    }
}
