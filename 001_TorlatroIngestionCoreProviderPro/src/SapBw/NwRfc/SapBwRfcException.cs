using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.NwRfc
{
    /// <summary>Failure of an SAP NW RFC SDK call, carrying the raw error key and
    /// a message built from the error code, key and message.</summary>
    public sealed class SapBwRfcException : Exception
    {
        public string RfcKey { get; }

        public SapBwRfcException(string message, string rfcKey) : base(message)
        {
            RfcKey = rfcKey;
        }

        internal static SapBwRfcException FromError(in RfcErrorInfo error, string context)
        {
            // A null key becomes empty, so RfcKey is never null.
            string key = error.Key ?? "";
            // TrimEnd removes the trailing space left when the error message is empty.
            string message = $"SAP RFC call failed ({context}): [{error.Code}/{key}] {error.Message}".TrimEnd();
            return new SapBwRfcException(message, key);
        }
    }
}
