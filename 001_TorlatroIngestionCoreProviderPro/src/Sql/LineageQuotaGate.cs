using Grpc.Core;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Gives the Data Catalog lineage API room to breathe: every caller pauses and
/// the delay doubles up to a cap while the API keeps refusing for quota.
/// </summary>
/// <remarks>
/// <para>
/// Only a quota refusal drives this back-off. RESOURCE_EXHAUSTED is the throttle
/// answer; any other status still fails the call at once.
/// </para>
/// </remarks>
internal sealed class LineageQuotaGate
{
	private readonly TimeSpan _initialDelay;
	private readonly TimeSpan _maxDelay;
	private readonly TimeSpan _quietPeriod;
	private readonly int _maxAttempts;
	private readonly Func<DateTime> _utcNow;
	private readonly object _gate = new();

	private DateTime _resumeAtUtc = DateTime.MinValue;
	private DateTime _lastRefusalUtc = DateTime.MinValue;
	private TimeSpan _currentDelay = TimeSpan.Zero;
	private int _backoffs;

	/// <param name="initialDelay">The wait the first backoff pauses for.</param>
	/// <param name="maxDelay">The cap the backoffs double up to.</param>
	/// <param name="maxAttempts">
	/// Total attempts per call once the limit keeps refusing, counting the first
	/// one.
	/// </param>
	/// <param name="quietPeriod">
	/// How long the limit must go without refusing before the next one backs off
	/// from the initial delay again instead of the capped one. Defaults to the cap.
	/// </param>
	/// <param name="utcNow">The clock; <see cref="DateTime.UtcNow"/> in production.</param>
	public LineageQuotaGate(
		TimeSpan initialDelay,
		TimeSpan maxDelay,
		int maxAttempts,
		TimeSpan? quietPeriod = null,
		Func<DateTime>? utcNow = null)
	{
		_initialDelay = initialDelay;
		_maxDelay = maxDelay;
		_quietPeriod = quietPeriod ?? maxDelay;
		_maxAttempts = Math.Max(1, maxAttempts);
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
	}

	/// <summary>Back-offs taken since construction.</summary>
	public int Backoffs => Volatile.Read(ref _backoffs);

	/// <summary>The delay of the latest back-off; zero before the first and again after a quiet period.</summary>
	internal TimeSpan CurrentDelay
	{
		get
		{
			lock (_gate)
			{
				return _currentDelay;
			}
		}
	}

	/// <summary>
	/// Runs <paramref name="call"/>, backing off each time the limit refuses it.
	/// Any other failure propagates at once, and so does the refusal once the
	/// attempts or the cancellation run out.
	/// </summary>
	public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken ct)
	{
		// Attempts start at 1, so with maxAttempts 3 a call runs at most three times and the third
		// refusal propagates from the filter.
		for (var attempt = 1; ; attempt++)
		{
			// Waiting before every attempt, including the first, makes a call started by any
			// caller respect a pause another caller's refusal set.
			await WaitWhilePausedAsync(ct);
			try
			{
				var result = await call(ct);
				RecordSuccess();
				return result;
			}
			catch (RpcException ex) when (ex.StatusCode == StatusCode.ResourceExhausted && attempt < _maxAttempts)
			{
				RecordRefusal();
			}
		}
	}

	/// <summary>
	/// Lets the delay decay once the limit has not refused for a quiet period.
	/// </summary>
	internal void RecordSuccess()
	{
		lock (_gate)
		{
			// Decay is measured from the latest refusal, including ones that fell inside a pause,
			// so a steady trickle of refusals keeps the delay at its cap.
			if (_currentDelay != TimeSpan.Zero && _utcNow() - _lastRefusalUtc >= _quietPeriod)
				_currentDelay = TimeSpan.Zero;
		}
	}

	/// <summary>
	/// Pauses every caller for the delay. Overlapping refusals from concurrent
	/// calls share one pause and count as one back-off.
	/// </summary>
	internal void RecordRefusal()
	{
		lock (_gate)
		{
			var now = _utcNow();
			_lastRefusalUtc = now;
			// A refusal inside the current pause came from a call already in flight, so it only
			// refreshes the refusal time and does not double the delay again.
			if (now < _resumeAtUtc)
				return;

			_backoffs++;
			// Doubling from initial 1s with a 10s cap gives 1, 2, 4, 8, 10, 10 seconds.
			_currentDelay = _currentDelay == TimeSpan.Zero
				? _initialDelay
				: TimeSpan.FromTicks(Math.Min(_currentDelay.Ticks * 2, _maxDelay.Ticks));
			_resumeAtUtc = now + _currentDelay;
		}
	}

	private async Task WaitWhilePausedAsync(CancellationToken ct)
	{
		// Loops because another refusal may push the resume time later while this caller sleeps;
		// cancellation throws out of Task.Delay.
		while (true)
		{
			TimeSpan remaining;
			lock (_gate)
			{
				// Read under the lock because DateTime fields are not read atomically against the
				// writer in RecordRefusal.
				remaining = _resumeAtUtc - _utcNow();
			}
			if (remaining <= TimeSpan.Zero)
				return;
			await Task.Delay(remaining, ct);
		}
	}
}
