using System.Collections.Generic;
using Serilog.Events;

namespace Torlatro.Ingestion.Shared.Logging
{
    /// <summary>
    /// Recognises the per-request handler traces for the endpoints a monitor polls frequently
    /// (/api/health/check, /api/health/check/simple, /metrics), identified by their RequestPath
    /// property.
    /// </summary>
    public static class HealthPollLogFilter
    {
        public const string RequestPathProperty = "RequestPath";

        private static readonly HashSet<string> PolledPaths = new(new[]
        {
            "/api/health/check",
            "/api/health/check/simple",
            "/metrics"
        }, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True if the event is at Information level or below and its RequestPath is one of the
        /// polled endpoints. An event without a RequestPath is never a routine poll trace.
        /// </summary>
        public static bool IsRoutinePollTrace(LogEvent logEvent)
        {
            // Warnings and errors from polled endpoints are always kept.
            if (logEvent.Level > LogEventLevel.Information)
            {
                return false;
            }

            return logEvent.Properties.TryGetValue(RequestPathProperty, out var pathValue)
                   && pathValue is ScalarValue { Value: string path }
                   && PolledPaths.Contains(path);
        }
    }
}
