/*
 * Immutable log entries for an ingestion run, each a tag plus a message, built only through static
 * factories. Plain-text entries keep an empty argument list. Structured entries carry their
 * key/value arguments and a message rendered as the JSON object text of those arguments. Error
 * entries built from an exception search its inner and aggregated exceptions for a regex match
 * timeout and describe that instead of the outer message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Shared.Logging
{
    public sealed class IngestionLog
    {
        private IngestionLog(string tag, string message)
        {
            Tag = tag;
            Message = message;
            Args = Array.Empty<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// Builds a structured entry. Arguments with a null value are dropped from both Args and
        /// the message, so QueryCompleted("Orders", "db1", 42, null) yields three arguments and a
        /// JSON object with messageType, database and rowCount.
        /// </summary>
        private IngestionLog(string tag, IEnumerable<(string Key, object Value)> args)
        {
            Tag = tag;
            var list = new List<KeyValuePair<string, object>>();
            var jo = new JObject();
            foreach (var (key, value) in args)
            {
                if (value is null) continue;
                list.Add(new KeyValuePair<string, object>(key, value));
                // JObject.Add throws if a key repeats, so each factory must pass distinct keys.
                jo.Add(key, JToken.FromObject(value));
            }

            Args = list;
            Message = jo.ToString();
        }

        public string Tag { get; }
        public string Message { get; }
        public IReadOnlyCollection<KeyValuePair<string, object>> Args { get; }

        public static IngestionLog IngestionStarted(IngestionFormatType ingestionFormat)
        {
            return new IngestionLog("Started", $"Ingestion started - format {ingestionFormat.LongName}");
        }

        public static IngestionLog IngestionFinished()
        {
            return new IngestionLog("Finished", "Ingestion finished");
        }

        public static IngestionLog QueryCompleted(string messageType, string database, int rowCount, string duration)
        {
            return Create(
                "Query",
                ("messageType", messageType),
                ("database", database),
                ("rowCount", rowCount),
                ("duration", duration));
        }

        public static IngestionLog QueryFailed(Exception e, string messageType, string database, string queryKey,
            string script)
        {
            return Create(
                "Query",
                ("errorMessage", e.Message),
                ("messageType", messageType),
                ("database", database),
                ("queryKey", queryKey),
                ("script", script));
        }

        /// <summary>
        /// Plain entry; a null tag falls back to "General".
        /// </summary>
        public static IngestionLog Info(string message, string tag = null)
        {
            return new IngestionLog(tag ?? "General", message);
        }

        public static IngestionLog Error(Exception exception, string tag = null)
        {
            // If a timeout appears anywhere in the chain, the message comes from
            // TenantPattern.DescribeTimeout rather than exception.Message.
            var timeout = FindMatchTimeout(exception);
            return Error(timeout is null ? exception.Message : TenantPattern.DescribeTimeout(timeout), tag);
        }

        /// <summary>
        /// Walks the InnerException chain. On an AggregateException it flattens the nested
        /// aggregates and returns the first timeout found in any inner exception, or null.
        /// </summary>
        private static RegexMatchTimeoutException FindMatchTimeout(Exception exception)
        {
            while (exception is not null)
            {
                if (exception is RegexMatchTimeoutException timeout)
                {
                    return timeout;
                }

                if (exception is AggregateException aggregate)
                {
                    return aggregate.Flatten().InnerExceptions.Select(FindMatchTimeout).FirstOrDefault(
                        t => t is not null);
                }

                exception = exception.InnerException;
            }

            return null;
        }

        public static IngestionLog Error(string errorMessage, string tag = null)
        {
            return Create(tag ?? "General", ("errorMessage", errorMessage));
        }

        private static IngestionLog Create(string tag, params (string Key, object Value)[] args)
        {
            return new IngestionLog(tag, args);
        }
    }
}
