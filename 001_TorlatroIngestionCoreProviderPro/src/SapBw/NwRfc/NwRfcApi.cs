/*
 * Wraps the native NW RFC calls behind INwRfcApi, keeping one connection handle per instance while
 * every other call takes the function, table or row handle it works on. Callers connect first,
 * then create an RFC_READ_TABLE function, set its parameters, invoke it and walk its result tables
 * row by row. Failures that come with an error structure become SapBwRfcException via FromError,
 * while DestroyFunction and Dispose discard their errors.
 */
using System;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.NwRfc
{
    /// <summary>
    /// <see cref="INwRfcApi"/> over the SAP NW RFC Library interop.
    /// The native library is resolved through <see cref="NwRfcLibraryLocator"/>
    /// before the connection is opened; every failed call is raised as a
    /// <see cref="SapBwRfcException"/>.
    /// </summary>
    internal sealed class NwRfcApi : INwRfcApi
    {
        /// <summary>
        /// Zero until Connect succeeds and again after Dispose; Ping, CreateReadTableFunction and
        /// Invoke all pass it to the native calls.
        /// </summary>
        private IntPtr _connection;

        /// <summary>
        /// Shared guard for calls that report status through a return code; any code other than
        /// RFC_OK raises with the given context text.
        /// </summary>
        private static void Check(RfcRc rc, in RfcErrorInfo error, string context)
        {
            if (rc != RfcRc.RFC_OK)
            {
                throw SapBwRfcException.FromError(error, context);
            }
        }

        public void Connect(IReadOnlyList<KeyValuePair<string, string>> parameters)
        {
            // Must run before the first interop call so the native library is resolved through the
            // provider's locator.
            NwRfcLibraryLocator.EnsureRegistered();

            // Copies the pairs into the interop array in their given order; three pairs give a
            // three-element array and a count of 3.
            var conn = new RfcConnectionParameter[parameters.Count];

            for (int i = 0; i < parameters.Count; i++)
            {
                conn[i] = new RfcConnectionParameter { Name = parameters[i].Key, Value = parameters[i].Value };
            }

            _connection = NwRfcInterop.RfcOpenConnection(conn, (uint)conn.Length, out RfcErrorInfo error);

            // RfcOpenConnection signals failure with a zero handle rather than a return code, so
            // Check cannot be used here.
            if (_connection == IntPtr.Zero)
            {
                throw SapBwRfcException.FromError(error, "RfcOpenConnection");
            }
        }

        public void Ping()
        {
            Check(NwRfcInterop.RfcPing(_connection, out RfcErrorInfo error), error, "RfcPing");
        }

        public IntPtr CreateReadTableFunction()
        {
            // The descriptor is looked up first and the function instance is created from it; the
            // returned handle belongs to the caller, to be released with DestroyFunction.
            IntPtr desc = NwRfcInterop.RfcGetFunctionDesc(_connection, "RFC_READ_TABLE", out RfcErrorInfo error);

            if (desc == IntPtr.Zero)
            {
                throw SapBwRfcException.FromError(error, "RfcGetFunctionDesc(RFC_READ_TABLE)");
            }

            IntPtr function = NwRfcInterop.RfcCreateFunction(desc, out error);

            if (function == IntPtr.Zero)
            {
                throw SapBwRfcException.FromError(error, "RfcCreateFunction(RFC_READ_TABLE)");
            }

            return function;
        }

        public void SetChars(IntPtr container, string name, string value)
        {
            Check(NwRfcInterop.RfcSetChars(container, name, value, (uint)value.Length, out RfcErrorInfo error), error, $"RfcSetChars({name})");
        }

        public void SetInt(IntPtr container, string name, int value)
        {
            Check(NwRfcInterop.RfcSetInt(container, name, value, out RfcErrorInfo error), error, $"RfcSetInt({name})");
        }

        public IntPtr GetTable(IntPtr function, string name)
        {
            Check(NwRfcInterop.RfcGetTable(function, name, out IntPtr table, out RfcErrorInfo error), error, $"RfcGetTable({name})");

            return table;
        }

        public IntPtr AppendRow(IntPtr table)
        {
            IntPtr row = NwRfcInterop.RfcAppendNewRow(table, out RfcErrorInfo error);

            if (row == IntPtr.Zero)
            {
                throw SapBwRfcException.FromError(error, "RfcAppendNewRow");
            }

            return row;
        }

        public void Invoke(IntPtr function)
        {
            Check(NwRfcInterop.RfcInvoke(_connection, function, out RfcErrorInfo error), error, "RfcInvoke(RFC_READ_TABLE)");
        }

        public int GetRowCount(IntPtr table)
        {
            Check(NwRfcInterop.RfcGetRowCount(table, out uint count, out RfcErrorInfo error), error, "RfcGetRowCount");

            // The native count is unsigned and is cast to int for callers.
            return (int)count;
        }

        public void MoveTo(IntPtr table, int index)
        {
            Check(NwRfcInterop.RfcMoveTo(table, (uint)index, out RfcErrorInfo error), error, "RfcMoveTo");
        }

        public IntPtr GetCurrentRow(IntPtr table)
        {
            IntPtr row = NwRfcInterop.RfcGetCurrentRow(table, out RfcErrorInfo error);

            if (row == IntPtr.Zero)
            {
                throw SapBwRfcException.FromError(error, "RfcGetCurrentRow");
            }

            return row;
        }

        public string GetChars(IntPtr container, string name, int length)
        {
            // The buffer has exactly length characters and nothing is trimmed, so a length of 30
            // always yields a 30-character string.
            var chars = new char[length];
            Check(NwRfcInterop.RfcGetChars(container, name, chars, (uint)length, out RfcErrorInfo error), error, $"RfcGetChars({name})");

            return new string(chars);
        }

        public void DestroyFunction(IntPtr function)
        {
            NwRfcInterop.RfcDestroyFunction(function, out _);
        }

        public void Dispose()
        {
            if (_connection != IntPtr.Zero)
            {
                NwRfcInterop.RfcCloseConnection(_connection, out _);
                // Resetting the handle makes a second Dispose a no-op.
                _connection = IntPtr.Zero;
            }
        }
    }
}
