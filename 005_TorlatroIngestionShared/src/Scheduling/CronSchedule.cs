/*
 * Parses a cron expression once and answers the next UTC occurrence after a given instant; Parse
 * takes the seconds format only when the trimmed text has six fields.
 */
using Cronos;

namespace Torlatro.Ingestion.Shared.Scheduling;

/// <summary>
/// A parsed cron expression (five fields, or six with seconds), evaluated in UTC.
/// </summary>
public sealed class CronSchedule
{
    private readonly CronExpression _expression;

    private CronSchedule(CronExpression expression)
    {
        _expression = expression;
    }

    public static CronSchedule Parse(string expression)
    {
        var trimmed = expression.Trim();
        var format = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 6
            ? CronFormat.IncludeSeconds
            : CronFormat.Standard;
        return new CronSchedule(CronExpression.Parse(trimmed, format));
    }

    public DateTimeOffset? GetNextOccurrence(DateTimeOffset after) =>
        _expression.GetNextOccurrence(after, TimeZoneInfo.Utc);
}
