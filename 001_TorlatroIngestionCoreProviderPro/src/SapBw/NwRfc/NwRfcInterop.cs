/*
 * Binds the native NW RFC library for reading a table over RFC. INwRfcApi is the managed contract,
 * with int row counts and indexes. NwRfcInterop holds the raw entry points, with uint counts and
 * indexes and an out RfcErrorInfo on every call. The structs and RfcRc mirror native memory
 * layouts and codes. Strings cross as UTF-16 because every import and struct uses CharSet.Unicode.
 * Handles are plain IntPtr values with no managed ownership, so releasing them is up to the
 * caller.
 */
using System.Runtime.InteropServices;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw.NwRfc;

/// <summary>
/// Function handles come from CreateReadTableFunction and go back through DestroyFunction. Table
/// and row handles come from GetTable, AppendRow and GetCurrentRow.
/// </summary>
internal interface INwRfcApi : IDisposable
{
    void Connect(IReadOnlyList<KeyValuePair<string, string>> parameters);
    void Ping();
    IntPtr CreateReadTableFunction();
    void SetChars(IntPtr container, string name, string value);
    void SetInt(IntPtr container, string name, int value);
    IntPtr GetTable(IntPtr function, string name);
    IntPtr AppendRow(IntPtr table);
    void Invoke(IntPtr function);
    int GetRowCount(IntPtr table);
    void MoveTo(IntPtr table, int index);
    IntPtr GetCurrentRow(IntPtr table);
    /// <summary>
    /// length is the number of characters to read, matching the bufferLength the native RfcGetChars
    /// takes.
    /// </summary>
    string GetChars(IntPtr container, string name, int length);
    void DestroyFunction(IntPtr function);
}

/// <summary>
///     P/Invoke surface for the NW RFC library (sapnwrfc). Only what RFC_READ_TABLE needs: connect,
///     ping, invoke a function module, walk its table parameter.
/// </summary>
internal static class NwRfcInterop
{
    /// <summary>
    /// The runtime adds platform prefixes and suffixes when probing, for example sapnwrfc.dll on
    /// Windows or libsapnwrfc.so on Linux.
    /// </summary>
    internal const string LibraryName = "sapnwrfc";

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RfcOpenConnection(
        [In] RfcConnectionParameter[] connectionParams, uint paramCount, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcCloseConnection(IntPtr connection, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcPing(IntPtr connection, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RfcGetFunctionDesc(IntPtr connection, string funcName, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RfcCreateFunction(IntPtr funcDescHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcDestroyFunction(IntPtr funcHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcInvoke(IntPtr connection, IntPtr funcHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcGetTable(
        IntPtr dataHandle, string name, out IntPtr tableHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RfcAppendNewRow(IntPtr tableHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcSetChars(
        IntPtr dataHandle, string name, string charValue, uint valueLength, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcSetInt(IntPtr dataHandle, string name, int value, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcGetRowCount(IntPtr tableHandle, out uint rowCount, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcMoveTo(IntPtr tableHandle, uint index, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RfcGetCurrentRow(IntPtr tableHandle, out RfcErrorInfo errorInfo);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    internal static extern RfcRc RfcGetChars(
        IntPtr dataHandle, string name, [Out] char[] charBuffer, uint bufferLength, out RfcErrorInfo errorInfo);
}

/// <summary>
/// Sequential layout of two wide-string pointers. The marshaller makes native copies of Name and
/// Value that last only for the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct RfcConnectionParameter
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;

    [MarshalAs(UnmanagedType.LPWStr)]
    public string Value;
}

/// <summary>
/// Field order and sizes must match the native struct exactly, because each field's offset depends
/// on everything before it. Each ByValTStr field is an inline char array of SizeConst UTF-16 units;
/// for example, Key takes 128 × 2 = 256 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct RfcErrorInfo
{
    public RfcRc Code;
    public int Group;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Key;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string Message;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
    public string AbapMsgClass;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
    public string AbapMsgType;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
    public string AbapMsgNumber;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
    public string AbapMsgV1;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
    public string AbapMsgV2;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
    public string AbapMsgV3;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 51)]
    public string AbapMsgV4;
}

/// <summary>
/// Values are positional ints starting at RFC_OK = 0, so RFC_TABLE_MOVE_EOF is 25. Inserting or
/// reordering a member would shift every later code away from the native numbering.
/// </summary>
internal enum RfcRc
{
    RFC_OK,
    RFC_COMMUNICATION_FAILURE,
    RFC_LOGON_FAILURE,
    RFC_ABAP_RUNTIME_FAILURE,
    RFC_ABAP_MESSAGE,
    RFC_ABAP_EXCEPTION,
    RFC_CLOSED,
    RFC_CANCELED,
    RFC_TIMEOUT,
    RFC_MEMORY_INSUFFICIENT,
    RFC_VERSION_MISMATCH,
    RFC_INVALID_PROTOCOL,
    RFC_SERIALIZATION_FAILURE,
    RFC_INVALID_HANDLE,
    RFC_RETRY,
    RFC_EXTERNAL_FAILURE,
    RFC_EXECUTED,
    RFC_NOT_FOUND,
    RFC_NOT_SUPPORTED,
    RFC_ILLEGAL_STATE,
    RFC_INVALID_PARAMETER,
    RFC_CODEPAGE_CONVERSION_FAILURE,
    RFC_CONVERSION_FAILURE,
    RFC_BUFFER_TOO_SMALL,
    RFC_TABLE_MOVE_BOF,
    RFC_TABLE_MOVE_EOF
}
