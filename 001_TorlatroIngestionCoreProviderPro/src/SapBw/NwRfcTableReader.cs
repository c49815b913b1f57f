/*
 * Reads SAP tables by calling RFC_READ_TABLE through an INwRfcApi and returns each DATA record as
 * a dictionary keyed by field name. The first Ping or ReadTable opens a connection with parameters
 * built from the options, and later calls reuse it. ReadTable creates a function handle and fills
 * QUERY_TABLE, an optional ROWCOUNT, FIELDS and OPTIONS. After Invoke it reads FIELDS back as
 * offset/length pairs and uses them to slice each 512-char WA record. The finally block destroys
 * the handle whether the call succeeds or throws, and Dispose releases the API.
 */
using Torlatro.Ingestion.Core.Provider.Providers.SapBw.NwRfc;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
/// Live <see cref="IRfcTableReader"/>: drives RFC_READ_TABLE through the SAP NW RFC SDK,
/// via <see cref="INwRfcApi"/>.
///
/// option length limit is 72 char (hence <see cref="MaxOptionLength" />)
/// WA limit is 512 char
/// </summary>
public sealed class NwRfcTableReader : IRfcTableReader, IDisposable {
    /// <summary>RFC_READ_TABLE OPTIONS line cap (72 chars).</summary>
    private const int MaxOptionLength = 72;

    /// <summary>RFC_READ_TABLE DATA wa width (512; longer rows would be cut).</summary>
    private const int WaWidth = 512;

    private readonly INwRfcApi _api;
    private readonly SapBwConnectionOptions _options;
    /// <summary>
    /// Set only after Connect returns, so a Connect that throws leaves it false and the next call
    /// tries again.
    /// </summary>
    private bool _connected;

    /// <summary>
    /// Takes the native API as a parameter, so calls can go to an INwRfcApi other than the NwRfcApi
    /// that the public constructor creates.
    /// </summary>
    internal NwRfcTableReader(INwRfcApi api, SapBwConnectionOptions options) {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public NwRfcTableReader(SapBwConnectionOptions options)
        : this(new NwRfcApi(), options) {
    }

    /// <summary>
    /// Builds the parameter list for the connection from the connection options.
    /// Validation is fail-fast: missing ashost/client, or credentials when SNC isn't
    /// configured, throw before any native call.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> BuildConnectionParameters(SapBwConnectionOptions options) {
        // Checks run in this order before any native call: Ashost, then Client, then credentials
        // (only when SNC is not set), so the first missing value is the one reported.
        if (string.IsNullOrWhiteSpace(options.Ashost)) {
            throw new ArgumentException("SAP BW rfc mode: Ashost is required.");
        }
        if (string.IsNullOrWhiteSpace(options.Client)) {
            throw new ArgumentException("SAP BW rfc mode: Client is required.");
        }

        // Sysnr and Lang are non-nullable and default to "00" and "EN", so they are added without
        // a check.
        var p = new List<KeyValuePair<string, string>> {
            new("ASHOST", options.Ashost),
            new("SYSNR", options.Sysnr),
            new("CLIENT", options.Client),
            new("LANG", options.Lang),
        };
        if (!string.IsNullOrWhiteSpace(options.Saprouter)) {
            p.Add(new KeyValuePair<string, string>("SAPROUTER", options.Saprouter));
        }

        // With SncLib set, User is optional and Password is never sent. For example, SncLib set
        // and User blank gives ASHOST, SYSNR, CLIENT, LANG, SNC_MODE=1, SNC_LIB.
        if (!string.IsNullOrWhiteSpace(options.SncLib)) {
            p.Add(new KeyValuePair<string, string>("SNC_MODE", "1"));
            p.Add(new KeyValuePair<string, string>("SNC_LIB", options.SncLib));
            if (!string.IsNullOrWhiteSpace(options.SncPartnername)) {
                p.Add(new KeyValuePair<string, string>("SNC_PARTNERNAME", options.SncPartnername));
            }
            if (!string.IsNullOrWhiteSpace(options.User)) {
                p.Add(new KeyValuePair<string, string>("USER", options.User));
            }
        }
        else {
            // Without SNC, password logon needs both values, and a blank one throws here.
            if (string.IsNullOrWhiteSpace(options.User) || string.IsNullOrWhiteSpace(options.Password)) {
                throw new ArgumentException("SAP BW rfc mode: User and Password are required unless SNC (SncLib) is configured.");
            }
            p.Add(new KeyValuePair<string, string>("USER", options.User));
            p.Add(new KeyValuePair<string, string>("PASSWD", options.Password));
        }

        return p;
    }

    /// <summary>
    /// Lazy connect shared by Ping and ReadTable.
    /// </summary>
    private void EnsureConnected() {
        if (_connected) {
            return;
        }
        _api.Connect(BuildConnectionParameters(_options));
        _connected = true;
    }

    /// <summary>Lightweight connectivity check (RFC PING), for callers that
    /// want to verify reachability without reading a table.</summary>
    public void Ping() {
        EnsureConnected();
        _api.Ping();
    }

    public IReadOnlyList<IReadOnlyDictionary<string, string>> ReadTable(
        string table, IReadOnlyList<string> fields,
        IReadOnlyList<string>? options = null, int rowCount = 0) {

        EnsureConnected();
        // The handle must reach DestroyFunction, which the finally block below does.
        nint func = _api.CreateReadTableFunction();
        try {
            _api.SetChars(func, "QUERY_TABLE", table);
            // A rowCount of zero or less leaves ROWCOUNT unset, so the call sends no row limit.
            if (rowCount > 0) {
                _api.SetInt(func, "ROWCOUNT", rowCount);
            }

            nint fieldsTable = _api.GetTable(func, "FIELDS");
            foreach (string f in fields) {
                nint row = _api.AppendRow(fieldsTable);
                _api.SetChars(row, "FIELDNAME", f);
            }

            nint optionsTable = _api.GetTable(func, "OPTIONS");
            foreach (string o in options ?? Array.Empty<string>()) {
                // An overlong line throws before Invoke, but the finally block still destroys the
                // handle.
                if (o.Length > MaxOptionLength) {
                    // do not truncate silently; the caller must split.
                    throw new ArgumentException($"RFC_READ_TABLE OPTIONS line exceeds {MaxOptionLength} chars: '{o}'");
                }
                nint row = _api.AppendRow(optionsTable);
                _api.SetChars(row, "TEXT", o);
            }

            _api.Invoke(func);

            // FIELDS now describes the DATA record as OFFSET/LENGTH pairs into the 512-char wa.
            int fieldCount = _api.GetRowCount(fieldsTable);
            // Reuses the FIELDS handle filled before Invoke. Keys come from the returned FIELDNAME
            // with trailing blanks trimmed, not from the requested strings.
            var widths = new (string Name, int Offset, int Length)[fieldCount];
            for (int i = 0; i < fieldCount; i++) {
                _api.MoveTo(fieldsTable, i);
                nint row = _api.GetCurrentRow(fieldsTable);
                // FIELDNAME is read as 30 chars, and OFFSET and LENGTH as 6-char text. int.Parse
                // throws if that text is not numeric.
                widths[i] = (
                    _api.GetChars(row, "FIELDNAME", 30).TrimEnd(),
                    int.Parse(_api.GetChars(row, "OFFSET", 6).Trim(), System.Globalization.CultureInfo.InvariantCulture),
                    int.Parse(_api.GetChars(row, "LENGTH", 6).Trim(), System.Globalization.CultureInfo.InvariantCulture));
            }

            nint dataTable = _api.GetTable(func, "DATA");
            int rows = _api.GetRowCount(dataTable);
            var result = new List<IReadOnlyDictionary<string, string>>(rows);
            for (int i = 0; i < rows; i++) {
                _api.MoveTo(dataTable, i);
                nint row = _api.GetCurrentRow(dataTable);
                string wa = _api.GetChars(row, "WA", WaWidth);
                var dict = new Dictionary<string, string>(widths.Length, StringComparer.Ordinal);
                foreach ((string name, int offset, int length) in widths) {
                    // Slicing is clamped to the wa length. With offset 500, length 20 and a
                    // 512-char wa, end is 512 and 12 chars are taken. An offset of 512 or more
                    // yields "".
                    int end = Math.Min(offset + length, wa.Length);
                    dict[name] = offset < wa.Length ? wa.Substring(offset, end - offset).TrimEnd() : "";
                }
                result.Add(dict);
            }
            return result;
        } finally {
            // Runs on success, on exception and after the early throw above.
            _api.DestroyFunction(func);
        }
    }

    public void Dispose() {
        _api.Dispose();
    }
}
