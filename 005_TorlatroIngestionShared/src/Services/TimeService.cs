/*
 * Puts the system clock behind ITimeService and converts UTC to local time in named zones using
 * the NodaTime tz database.
 */
using NodaTime;

namespace Torlatro.Ingestion.Shared.Services;

public sealed class TimeService : ITimeService {
	public DateTime GetUtcNow() {
		return DateTime.UtcNow;
	}

	public DateTimeOffset GetOffsetNow() {
		return DateTimeOffset.UtcNow;
	}

	public DateTime GetNow() {
		return DateTime.Now;
	}

	public DateOnly GetUtcToday() {
		return DateOnly.FromDateTime(DateTime.UtcNow);
	}

	public DateTime ConvertFromUtcToZoneTime(DateTime utcTime, string timeZone) {
		// An id that is not in the tz database makes this indexer throw.
		DateTimeZone zone = DateTimeZoneProviders.Tzdb[timeZone];
		// SpecifyKind makes Local or Unspecified input count as UTC. The result carries
		// Unspecified kind.
		return Instant.FromDateTimeUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc)).InZone(zone).ToDateTimeUnspecified();
	}

	public DateTime GetZoneTimeNow(string timeZone) {
		DateTime utcNow = GetUtcNow();
		return ConvertFromUtcToZoneTime(utcNow, timeZone);
	}
}
