using System.Globalization;

namespace Torlatro.Ingestion.Core.Provider.Utils;

/// <summary>
/// Reads a Retry-After header: delta-seconds or an HTTP date. The first value that parses wins;
/// incremental seconds are added to it, and a date in the past waits only the increment.
/// </summary>
public static class RetryAfterUtil
{
    public static TimeSpan? TryParseDelay(IEnumerable<string> values, DateTimeOffset now, int incremental = 0)
    {
        foreach (var value in values)
        {
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            {
                return TimeSpan.FromSeconds(seconds + incremental);
            }

            if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                var wait = date - now;
                return (wait > TimeSpan.Zero ? wait : TimeSpan.Zero) + TimeSpan.FromSeconds(incremental);
            }
        }

        return null;
    }
}
