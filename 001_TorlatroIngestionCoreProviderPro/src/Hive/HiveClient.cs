using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using Apache.Hive.Service.Rpc.Thrift;
using Torlatro.Ingestion.Core.Provider.Providers.Hive.Thrift;
using Torlatro.Ingestion.Shared.Security;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport;
using Thrift.Transport.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

public sealed class HiveClient : IDisposable
{
    // HiveServer2 in non-secure mode accepts anything non-empty.
    private const string PlaceholderPassword = "anonymous";

    // TGetInfoType.CLI_DBMS_NAME / CLI_DBMS_VER.
    private const int CliDbmsName = 17;
    private const int CliDbmsVer = 18;

    private readonly HiveConnectionOptions _options;
    // null means no provider deadline: the connection keeps its original
    // infinite-timeout behaviour for binary.
    private readonly TimeSpan? _requestTimeout;

    // Set when an operation blew a deadline on a BINARY connection. Thrift has
    // no call cancellation: the reply to the abandoned call can still arrive,
    // and the next Receive would read it as the answer to a later request, so
    // the wire alignment is gone. Any further request on such a connection
    // therefore fails fast instead of reading a stale reply (see
    // ThrowIfAbandoned). HTTP keeps per-request sockets, so no flag is needed
    // there.
    private string? _abandonedRequest;
    private TimeSpan _abandonedAfter;

    private TTransport? _transport;
    private HttpClient? _httpClient;
    private TCLIService.Client? _client;
    private TSessionHandle? _session;

    public string? Product { get; private set; }
    public string? Version { get; private set; }
    public int? MajorVersion { get; private set; }
    public int? MinorVersion { get; private set; }
    public int QueryCount { get; private set; }

    /// Best-effort metadata queries that failed (e.g. SELECT version() on
    /// some distributions); collected for the provider warning.
    public List<string> Degradations { get; } = [];

    /// <summary>
    /// The protocol version the client offers: HIVE_CLI_SERVICE_PROTOCOL_V10.
    /// </summary>
    internal const TProtocolVersion ClientProtocol = TProtocolVersion.HIVE_CLI_SERVICE_PROTOCOL_V10;

    // Budget for closing an operation or the session.
    internal static readonly TimeSpan CloseSessionTimeout = TimeSpan.FromSeconds(30);

    // Request timeout over HTTP when no connection option sets one.
    internal static readonly TimeSpan HttpRequestTimeout = TimeSpan.FromMinutes(30);

    // Round trip limit for closing an operation or the session.
    internal TimeSpan CloseSessionLimit { get; set; } = CloseSessionTimeout;

    // Pause before a request that timed out is tried once more.
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    public HiveClient(HiveConnectionOptions options)
    {
        _options = options;
        _requestTimeout = options.EffectiveRequestTimeout;
    }

    private bool IsHttp => ResolveTransport(_options.TransportMode) == HttpTransport;

    /// <summary>Connect, open a V10 session.</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        var transport = ResolveTransport(_options.TransportMode);

        // SHOW CREATE TABLE of a wide table can exceed the Thrift default
        // message size cap.
        var configuration = new TConfiguration { MaxMessageSize = 256 * 1024 * 1024 };
        // Blank username falls back to "hive"; whitespace counts as blank here but not for the
        // password, which only falls back when empty.
        var user = string.IsNullOrWhiteSpace(_options.Username) ? "hive" : _options.Username!;
        var password = string.IsNullOrEmpty(_options.Password) ? PlaceholderPassword : _options.Password!;

        var mechanism = (_options.AuthMechanism ?? "none").Trim().ToLowerInvariant();
        if (mechanism == "kerberos")
        {
            throw new NotSupportedException(
                "Hive Kerberos is not implemented. The supported route when it is built is HTTP transport " +
                "(hive.server2.transport.mode=http, /cliservice) with SPNEGO via HttpClient + CredentialCache: " +
                "HS2's servlet declares the SPNEGO OID, so there is no mechanism risk, and Knox deployments " +
                "force HTTP mode anyway. Binary-mode GSSAPI would mean hand-rolling the negotiation transport, " +
                "a GSSAPI pump and the RFC 4752 QOP exchange. Either way the DI image needs libgssapi-krb5-2, " +
                "which is NOT present today (verified). See spike/README.md.");
        }
        // Kerberos is handled above; every accepted mechanism except nosasl sends the user and
        // password (SASL PLAIN over binary, Basic over HTTP).
        if (mechanism is not ("nosasl" or "none" or "ldap" or "pam" or "custom"))
            throw new ArgumentException(
                $"Unknown Hive AuthMechanism '{_options.AuthMechanism}'. " +
                "Expected one of: none, nosasl, ldap, pam, custom.");

        _transport = transport == HttpTransport
            ? CreateHttpTransport(configuration, mechanism, user, password)
            : CreateBinaryTransport(configuration, mechanism, user, password);

        // Some transports arrive already open; opening only when needed keeps a second OpenAsync
        // from being issued on them.
        if (!_transport.IsOpen)
        {
            var opening = _transport;
            // Goes through CallAsync so the connect is bounded by the same request timeout as
            // every RPC.
            await CallAsync("open the connection", c => opening.OpenAsync(c), ct);
        }

        _client = new TCLIService.Client(new TBinaryProtocol(_transport));

        try
        {
            var client = _client;
            var req = new TOpenSessionReq
            {
                Client_protocol = TProtocolVersion.HIVE_CLI_SERVICE_PROTOCOL_V10,
                Username = user
            };
            var open = await CallAsync(
                "OpenSession",
                c => client.OpenSession(req, c),
                ct);

            ThrowIfError(open.Status, "OpenSession");
            _session = open.SessionHandle;
        }
        catch (Exception ex) when (IsProtocolRejection(ex))
        {
            throw ProtocolRejected(ex);
        }
        catch (Exception ex) when (transport == HttpTransport && !_options.UseSsl && LooksLikeCleartextToTls(ex))
        {
            throw CleartextToTlsSuspected(ex, _options.Port);
        }

        await DetectProductAndVersionAsync(ct);
    }

    internal static bool IsProtocolRejection(Exception ex) =>
        ex is TApplicationException or HiveException &&
        ex.Message.Contains("client_protocol", StringComparison.OrdinalIgnoreCase);

    internal static HiveException ProtocolRejected(Exception rejection) => new(
        "HiveServer2 rejected protocol V10; the server is older than Hive 2.3, which Torlatro " +
        "does not support. Hive 1.x and 2.0-2.2 are end of life; CDH 6 ships Hive 2.1.",
        rejection);

    /// <summary>
    /// A plain-HTTP request to a TLS endpoint either ends without a response
    /// or is answered with 400 Bad Request.
    /// </summary>
    internal static bool LooksLikeCleartextToTls(Exception ex) =>
        Chain(ex).Any(e =>
            e is HttpIOException { HttpRequestError: HttpRequestError.ResponseEnded } || IsBadRequest(e));

    internal static HiveException CleartextToTlsSuspected(Exception ex, int port)
    {
        var plainHttp = $"UseSsl is off, so the request to port {port} was sent as plain HTTP.";
        var message = Chain(ex).Any(IsBadRequest)
            ? "The server answered HTTP 400 Bad Request to the first request (OpenSession). " + plainHttp +
              " The likely causes are TLS, or a gateway/CSRF filter rejecting the request. If the endpoint is " +
              "HTTPS (Knox, HDInsight, usually port 443 or 8443), set UseSsl (DIR config key `useSsl`) to true. " +
              "If it is plain HTTP, check which gateway filter refused the request."
            : "The server closed the connection without an HTTP answer. " + plainHttp +
              " If the endpoint is HTTPS (Knox, HDInsight, usually port 443 or 8443), set UseSsl " +
              "(DIR config key `useSsl`) to true.";
        return new HiveException(message + " (Original error: " + MessageWithoutStackTrace(ex) + ")", ex);
    }

    internal static string MessageWithoutStackTrace(Exception ex) =>
        string.Join(" ", ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 &&
                           !line.StartsWith("at ", StringComparison.Ordinal) &&
                           !line.StartsWith("--- ", StringComparison.Ordinal)));

    private static bool IsBadRequest(Exception e) =>
        e is HttpRequestException { StatusCode: HttpStatusCode.BadRequest };

    private static IEnumerable<Exception> Chain(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
            yield return e;
    }

    /// <summary>
    /// HS2's default HTTP port is 10001, and its servlet is rooted at
    /// /cliservice (hive.server2.thrift.http.path); the binary transport
    /// defaults to port 10000.
    /// </summary>
    internal static string ResolveTransport(string? transportMode)
    {
        var mode = string.IsNullOrWhiteSpace(transportMode) ? BinaryTransport : transportMode.Trim();
        if (mode.Equals(BinaryTransport, StringComparison.OrdinalIgnoreCase)) return BinaryTransport;
        if (mode.Equals(HttpTransport, StringComparison.OrdinalIgnoreCase)) return HttpTransport;
        throw new NotSupportedException(
            $"Hive TransportMode '{transportMode}' is not supported. Expected 'binary' " +
            "(hive.server2.transport.mode=binary, default port 10000) or 'http' " +
            "(hive.server2.transport.mode=http, default port 10001).");
    }

    internal const string BinaryTransport = "binary";
    internal const string HttpTransport = "http";
    internal const string DefaultHttpPath = "cliservice";

    // Sending these headers keeps the request working when
    // hive.server2.thrift.http.xsrf.filter.enabled is switched on.
    internal const string XsrfHeader = "X-XSRF-HEADER";
    internal const string CsrfTokenHeader = "X-CSRF-TOKEN";

    private TTransport CreateBinaryTransport(
        TConfiguration config, string mechanism, string user, string password)
    {
        // 30000 is the socket connect timeout in milliseconds; SslProtocols.None leaves the
        // protocol choice to the operating system. An IP address is taken as given (the string
        // overloads would look it up by name), and the socket connects in OpenAsync.
        TTransport inner = _options.UseSsl
            ? IPAddress.TryParse(_options.Host, out var address)
                ? new TTlsSocketTransport(address, _options.Port, config, 30000, null, null, null, SslProtocols.None)
                : new TTlsSocketTransport(_options.Host, _options.Port, config, 30000,
                    null, null, null, SslProtocols.None)
            : new TSocketTransport(_options.Host, _options.Port, false, config, 30000);

        if (mechanism == "nosasl")
            return new TBufferedTransport(inner);

        return new TSaslPlainTransport(inner, user, password);
    }

    private TTransport CreateHttpTransport(
        TConfiguration config, string mechanism, string user, string password)
    {
        _httpClient = new HttpClient(CreateHttpHandler());

        if (mechanism != "nosasl")
        {
            // HTTP Basic credentials.
            _httpClient.DefaultRequestHeaders.Authorization = BasicAuthHeader(user, password);
        }

        AddCsrfHeaders(_httpClient.DefaultRequestHeaders);

        return CreateThriftHttpTransport(
            _httpClient, config, HttpEndpoint(_options), _requestTimeout ?? HttpRequestTimeout);
    }

    /// <summary>
    /// The single place that assembles a Thrift HTTP transport, so the
    /// request-timeout wiring is exercised by the same call the live path
    /// uses rather than a copy of it.
    /// </summary>
    internal static THttpTransport CreateThriftHttpTransport(
        HttpClient client, TConfiguration config, Uri endpoint, TimeSpan timeout) =>
        new THttpTransport(client, config, endpoint)
        {
            ConnectTimeout = (int)timeout.TotalMilliseconds
        };

    internal static void AddCsrfHeaders(HttpRequestHeaders headers)
    {
        // Both headers are added on every request, even when the server's XSRF filter is off; the
        // value is not checked.
        headers.Add(XsrfHeader, "true");
        headers.Add(CsrfTokenHeader, "true");
    }

    private static SocketsHttpHandler CreateHttpHandler() => SsrfGuardedHttpHandler.Guard(new SocketsHttpHandler
    {
        UseCookies = true,
        CookieContainer = new CookieContainer(),
        AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
    });

    internal static Uri HttpEndpoint(HiveConnectionOptions options)
    {
        // Surrounding slashes are removed so "/cliservice/" and "cliservice" give the same URI.
        var path = string.IsNullOrWhiteSpace(options.HttpPath) ? DefaultHttpPath : options.HttpPath.Trim().Trim('/');
        var builder = new UriBuilder(options.UseSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, options.Host.Trim(), options.Port, path);
        return builder.Uri;
    }

    internal static AuthenticationHeaderValue BasicAuthHeader(string user, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));

    private async Task DetectProductAndVersionAsync(CancellationToken ct)
    {
        Product = await GetInfoAsync(CliDbmsName, ct);
        // A server that gives no name (GetInfo failed, recorded as a degradation) is not rejected;
        // only a name that differs from "Apache Hive" is.
        if (Product is not null && Product.Trim() != "Apache Hive")
            throw new HiveException(
                $"Not an Apache HiveServer2 endpoint: GetInfo(CLI_DBMS_NAME) returned '{Product}', " +
                "expected 'Apache Hive'. Spark Thrift Server and Databricks hive_metastore mode answer " +
                "on this port but speak the Spark SQL dialect, whose DESCRIBE output this scanner " +
                "cannot parse.");

        Version = await GetInfoAsync(CliDbmsVer, ct);

        // If GetInfo gives no version, fall back to SELECT version().
        if (string.IsNullOrWhiteSpace(Version))
        {
            try
            {
                var value = await RetryOnceOnTimeoutAsync(
                    () => QueryAsync("SELECT version()", ct), RetryDelay, ct);
                if (value.Count > 0 && !string.IsNullOrWhiteSpace(value[0][0]))
                    Version = value[0][0].Trim().Split(' ')[0];
            }
            catch (HiveException ex) when (!ex.IsRequestTimeout)
            {
                Degradations.Add($"SELECT version(): {Trim(ex.Message)}");
            }
        }

        if (string.IsNullOrWhiteSpace(Version) || Version == "Unknown")
        {
            // Hive reports this exact value when the build cannot read its
            // version; treating it as a version would reject every such server.
            Version = null;
            return;
        }

        // A version whose first part is not a number leaves MajorVersion null and passes the
        // support check below.
        var parts = Version.Split('.');
        if (int.TryParse(parts[0], out var major))
        {
            MajorVersion = major;
            // A missing or non-numeric minor counts as 0, so "2" alone is rejected as below 2.3.
            MinorVersion = parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : 0;
        }

        // A null MajorVersion matches neither pattern, so an unparsable version is accepted.
        if (MajorVersion is < 2 || (MajorVersion == 2 && MinorVersion < 3))
            throw new HiveException(
                $"Hive {Version} is not supported. Before 2.3.0, DESCRIBE FORMATTED does not escape " +
                "column comments, so a tab or newline in a comment corrupts the three-column layout on the wire " +
                "(HIVE-14146). Hive 1.x and 2.x are both EOL.");
    }

    private async Task<string?> GetInfoAsync(int infoType, CancellationToken ct)
    {
        try
        {
            var client = _client!;
            var resp = await RetryOnceOnTimeoutAsync(
                () => CallAsync(
                    $"GetInfo({infoType})",
                    c => client.GetInfo(
                        new TGetInfoReq { SessionHandle = _session!, InfoType = (TGetInfoType)infoType }, c),
                    ct),
                RetryDelay, ct);
            return resp.InfoValue?.StringValue;
        }
        catch (Exception ex) when (!IsRequestTimeout(ex))
        {
            Degradations.Add($"GetInfo({infoType}): {Trim(ex.Message)}");
            return null;
        }
    }

    /// <summary>
    /// Execute a read/DDL statement and page the full result out.
    /// Rows come back column oriented and are flattened here.
    /// </summary>
    public async Task<List<List<string>>> QueryAsync(string sql, CancellationToken ct = default)
    {
        var (rows, _) = await QueryWithSchemaAsync(sql, ct);
        return rows;
    }

    /// <summary>
    /// Like <see cref="QueryAsync"/> but also returns the result column names.
    /// </summary>
    public async Task<(List<List<string>> Rows, List<string> Columns)> QueryWithSchemaAsync(
        string sql, CancellationToken ct = default)
    {
        if (_client is null || _session is null)
            throw new InvalidOperationException("HiveClient.OpenAsync must be called first.");

        // Counted before execution, so failed statements are included in QueryCount.
        QueryCount++;

        var client = _client;
        var exec = await CallAsync(
            sql,
            c => client.ExecuteStatement(
                new TExecuteStatementReq { SessionHandle = _session, Statement = sql, RunAsync = false }, c),
            ct);

        ThrowIfError(exec.Status, sql);

        var rows = new List<List<string>>();
        var columns = new List<string>();
        var completed = false;
        try
        {
            var meta = await CallAsync(
                sql,
                c => client.GetResultSetMetadata(new TGetResultSetMetadataReq { OperationHandle = exec.OperationHandle }, c),
                ct);
            if (meta.Schema?.Columns is not null)
                columns.AddRange(meta.Schema.Columns.Select(c => c.ColumnName));

            TFetchResultsResp fetch;
            do
            {
                fetch = await CallAsync(
                    sql,
                    c => client.FetchResults(
                        new TFetchResultsReq
                        {
                            OperationHandle = exec.OperationHandle,
                            Orientation = TFetchOrientation.FETCH_NEXT,
                            MaxRows = 10000
                        }, c),
                    ct);

                ThrowIfError(fetch.Status, sql);

                var page = Transpose(fetch.Results);
                // An empty page ends paging even if HasMoreRows is still true, which keeps a
                // server that reports more rows but sends none from looping forever.
                if (page.Count == 0) break;
                rows.AddRange(page);
            } while (fetch.HasMoreRows);

            completed = true;
        }
        finally
        {
            // Close the operation: a dangling operation ties up server
            // resources.
            //
            // Skipped once an operation on this binary connection has been
            // abandoned at its deadline: another Thrift call would read the
            // stale reply of that call.
            if (_abandonedRequest is null)
            {
                try
                {
                    await CallAsync(
                        "CloseOperation [" + sql + "]",
                        c => client.CloseOperation(new TCloseOperationReq { OperationHandle = exec.OperationHandle }, c),
                        ct, CloseSessionLimit);
                }
                catch (Exception ex) when (!completed)
                {
                    Degradations.Add($"CloseOperation after a failed statement [{Describe(sql)}]: {Trim(ex.Message)}");
                }
            }
        }

        return (rows, columns);
    }

    /// <summary>
    /// One RPC, bounded by the smaller of the configured request timeout and
    /// the caller's cap (over HTTP, by the cap and the HttpClient's own
    /// timeout). A binary connection is marked abandoned at its first
    /// deadline, so every later request fails fast instead of reading a stale
    /// reply.
    /// </summary>
    private async Task<T> CallAsync<T>(string what, Func<CancellationToken, Task<T>> call, CancellationToken ct,
        TimeSpan? cap = null)
    {
        // Runs before any deadline is set up: once a binary call has been abandoned, no further
        // bytes may go on the wire, or the next Receive would read the late reply of the abandoned
        // call.
        ThrowIfAbandoned(what);

        var http = IsHttp;
        // Over HTTP only the caller's cap applies here; the configured request timeout is already
        // enforced by the HttpClient through the transport's ConnectTimeout, so taking the smaller
        // one again would be redundant.
        var limit = http ? cap : Smaller(_requestTimeout, cap);
        if (limit is null)
        {
            // Binary with neither a request timeout nor a cap waits without limit, so a stalled
            // server blocks here until the caller cancels.
            if (!http) return await call(ct);

            try
            {
                return await call(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsHttpClientTimeout(ex))
            {
                // A timeout the caller did not ask for (ct not cancelled) is reported with the
                // limit the HttpClient was given, which is the configured value or 30 minutes.
                throw RequestTimedOut(what, _requestTimeout ?? HttpRequestTimeout, ex);
            }
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(limit.Value);
        try
        {
            return await call(deadline.Token);
        }
        catch (Exception ex)
            when (!ct.IsCancellationRequested &&
                  (deadline.IsCancellationRequested ||
                   // HttpClient's own timeout surfaces as a TaskCanceledException
                   // whose cause is a TimeoutException.
                   (http && IsHttpClientTimeout(ex))))
        {
            // The linked token means the cap or request timeout fired; otherwise it was the
            // HttpClient's own timeout, reported with its configured value.
            var effective = deadline.IsCancellationRequested ? limit.Value : (_requestTimeout ?? HttpRequestTimeout);
            // Only the first abandoned binary request is recorded, so the fail-fast message names
            // the call that broke alignment, not a later victim.
            if (!http && _abandonedRequest is null)
            {
                _abandonedRequest = Describe(what);
                _abandonedAfter = effective;
            }

            // byCap is true only when the linked deadline fired and the limit in force was the
            // cap, e.g. a 30 s close limit below a 10 min request timeout.
            throw RequestTimedOut(
                what, effective, ex,
                byCap: deadline.IsCancellationRequested && effective == cap);
        }
    }

    /// <summary>The smaller of two limits; null (unlimited) when neither
    /// exists.</summary>
    private static TimeSpan? Smaller(TimeSpan? a, TimeSpan? b) =>
        a is null ? b : b is null ? a : a < b ? a : b;

    private Task CallAsync(string what, Func<CancellationToken, Task> call, CancellationToken ct,
        TimeSpan? cap = null)
    {
        return CallAsync<bool>(what, async c =>
        {
            await call(c);
            return true;
        }, ct, cap);
    }

    private void ThrowIfAbandoned(string what)
    {
        if (_abandonedRequest is null) return;
        throw new HiveException(
            $"Not sent [{Describe(what)}]: this binary connection to HiveServer2 stopped being usable when " +
            $"an earlier request [{_abandonedRequest}] got no answer within {_abandonedAfter.TotalSeconds:0} s "
                + "(connection option RequestTimeoutSeconds, or the 30 s close limit).")
        { IsRequestTimeout = true };
    }

    /// <summary>Why a request to HiveServer2 was given up on.</summary>
    internal static HiveException RequestTimedOut(string what, TimeSpan limit, Exception inner,
        bool byCap = false) =>
        new(
            $"HiveServer2 did not answer [{Describe(what)}] within {limit.TotalSeconds:0} s " +
            (byCap
                ? "(the provider's fixed limit for closing an operation or session). " +
                  "Check the server and any gateway in front of it."
                : "(connection option RequestTimeoutSeconds; empty means 30 minutes over HTTP and no limit " +
                  "over binary). Raise the value if the statement is legitimately slow (package queries " +
                  "over big tables can run for minutes), or check the server and any gateway in front of it."),
            inner)
        { IsRequestTimeout = true };

    /// <summary>
    /// Runs the call and, when it timed out, tries it once more after the
    /// given delay.
    /// </summary>
    internal static async Task<T> RetryOnceOnTimeoutAsync<T>(
        Func<Task<T>> call, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            return await call();
        }
        catch (HiveException ex) when (ex.IsRequestTimeout && !ct.IsCancellationRequested)
        {
            // Caller cancellation during the pause ends the retry with an
            // OperationCanceledException.
            await Task.Delay(delay, ct);
            return await call();
        }
    }

    internal static bool IsRequestTimeout(Exception ex) => ex is HiveException { IsRequestTimeout: true };

    /// <summary>
    /// HttpClient's timeout surfaces as a TimeoutException wrapped inside a
    /// TaskCanceledException.
    /// </summary>
    internal static bool IsHttpClientTimeout(Exception ex) =>
        Chain(ex).Any(e => e is TimeoutException);

    /// <summary>Statement text on one line, trimmed for the warning log /
    /// error message.</summary>
    private static string Describe(string what)
    {
        // Splitting on null separators splits on any whitespace, so newlines and tabs in a
        // statement collapse to single spaces before the 200-character cut.
        var oneLine = string.Join(' ', what.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return oneLine.Length <= 200 ? oneLine : oneLine[..200] + " ...";
    }

    /// <summary>Like QueryAsync but swallows failure, recording it instead.</summary>
    public async Task<List<List<string>>?> QueryOptionalAsync(string sql, string what, CancellationToken ct = default)
    {
        try
        {
            return await RetryOnceOnTimeoutAsync(() => QueryAsync(sql, ct), RetryDelay, ct);
        }
        catch (HiveException ex) when (!ex.IsRequestTimeout)
        {
            // A request timeout propagates instead of being recorded: every
            // request after it would fail the same way.
            Degradations.Add($"{what}: {Trim(ex.Message)}");
            return null;
        }
    }

    /// <summary>
    /// Cuts messages to 120 characters for degradation entries; no ellipsis is added.
    /// </summary>
    private static string Trim(string s) => s.Length <= 120 ? s : s[..120];

    private static void ThrowIfError(TStatus status, string what)
    {
        switch (status.StatusCode)
        {
            case TStatusCode.ERROR_STATUS:
            case TStatusCode.INVALID_HANDLE_STATUS:
                throw new HiveException($"Hive statement failed [{what}]: {status.ErrorMessage}");
        }
    }

    /// <summary>
    /// Flatten Hive's column-oriented row set into row tuples, applying the
    /// per-column null bitmaps.
    /// </summary>
    internal static List<List<string>> Transpose(TRowSet? set)
    {
        var rows = new List<List<string>>();
        if (set?.Columns is not { Count: > 0 }) return rows;

        var lists = set.Columns.Select(ToStrings).ToList();

        // All columns must have the same length; the maximum is taken only to report the mismatch,
        // e.g. lengths 3, 3, 2 are rejected rather than padded.
        var rowCount = lists.Max(c => c.Count);
        if (lists.Any(c => c.Count != rowCount))
            throw new HiveException(
                $"Hive returned a row set whose columns differ in length " +
                $"({string.Join(", ", lists.Select(c => c.Count))}); refusing to guess rows.");

        for (var r = 0; r < rowCount; r++)
            rows.Add(lists.Select(c => c[r]).ToList());

        return rows;
    }

    internal static List<string> ToStrings(TColumn col)
    {
        if (col.__isset.stringVal)
            return ApplyNulls(col.StringVal.Values.Cast<string>().ToList(), col.StringVal.Nulls);
        if (col.__isset.i32Val)
            return ApplyNulls(col.I32Val.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList(), col.I32Val.Nulls);
        if (col.__isset.i64Val)
            return ApplyNulls(col.I64Val.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList(), col.I64Val.Nulls);
        if (col.__isset.i16Val)
            return ApplyNulls(col.I16Val.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList(), col.I16Val.Nulls);
        if (col.__isset.byteVal)
            return ApplyNulls(col.ByteVal.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList(), col.ByteVal.Nulls);
        if (col.__isset.boolVal)
            return ApplyNulls(col.BoolVal.Values.Select(v => v.ToString()).ToList(), col.BoolVal.Nulls);
        if (col.__isset.doubleVal)
            return ApplyNulls(col.DoubleVal.Values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList(), col.DoubleVal.Nulls);
        if (col.__isset.binaryVal)
            return ApplyNulls(col.BinaryVal.Values.Select(v => Convert.ToBase64String(v)).ToList(), col.BinaryVal.Nulls);

        // Reached when no variant of the union is set or the type is one not listed above, e.g. a
        // column with no values field.
        throw new HiveException("Hive returned a result column of a type this client cannot read.");
    }

    private static List<string> ApplyNulls(List<string> values, byte[]? nulls)
    {
        // One bit per value, lowest bit first: a set bit marks a null.
        if (nulls is null or { Length: 0 }) return values;

        for (var i = 0; i < values.Count; i++)
        {
            // Bit i of the bitmap lives in byte i/8 at position i%8; value 10 is byte 1, bit 2
            // (mask 0x04).
            var b = i / 8;
            var bit = i % 8;
            // A bitmap shorter than the values leaves the values past its end non-null.
            if (b < nulls.Length && (nulls[b] & (1 << bit)) != 0)
                values[i] = null!;
        }

        return values;
    }

    public void Dispose()
    {
        try
        {
            // The session is closed only when it was opened and the binary connection was never
            // abandoned.
            if (_client is not null && _session is not null && _abandonedRequest is null)
            {
                // Bounded like every other call. Skipped once the connection
                // is abandoned: a close behind the deadlined call would read
                // its stale reply.
                var client = _client;
                var session = _session;
                CallAsync(
                    "CloseSession", c => client.CloseSession(new TCloseSessionReq { SessionHandle = session }, c),
                    CancellationToken.None, CloseSessionLimit).GetAwaiter().GetResult();
            }
        }
        catch
        {
            // ignore close failures
        }

        // Dispose may be called more than once; fields are nulled so the second call does nothing.
        _transport?.Dispose();
        _transport = null;
        _httpClient?.Dispose();
        _httpClient = null;
        _client = null;
        _session = null;
    }
}
