namespace Torlatro.Ingestion.Shared.Services;
/// <summary>
/// Provides methods for timing
/// </summary>
public interface ITimeService
{
    /// <summary>
    /// Returns date and time in UTC kind
    /// </summary>
    DateTime GetUtcNow();
    /// <summary>
    /// Returns date and time with offset. Offset is set by the timezone setting in system.
    /// </summary>
    DateTimeOffset GetOffsetNow();
    /// <summary>
    /// Returns date and time in local kind. Local is set by the timezone setting in system.
    /// </summary>
    DateTime GetNow();
    /// <summary>
    /// Get current date in UTC.
    /// </summary>
    DateOnly GetUtcToday();
    /// <summary>
    /// Returns current date and time in a given time zone
    /// </summary>
    /// <param name="timeZone">Time zone identifier</param>
    DateTime GetZoneTimeNow(string timeZone);
    /// <summary>
    /// Converts UTC time to the time in a given time zone
    /// </summary>
    DateTime ConvertFromUtcToZoneTime(DateTime utcTime, string timeZone);
}
