/*
 * Runs one ingest job per provider key end to end, against sources answered inside the test
 * process. Ingest writes a data-source config, builds the host through IngestCommand and routes
 * every HTTP client seam to a Served handler, which maps "METHOD host/path?query" keys to JSON. It
 * then runs the key's operation and collects the gzipped results written to the progress channel.
 * Jobs that do not go over plain HTTP get their own listener (an HttpListener for S3, a Thrift
 * HiveServer2) or local files (fixture mode, tabular models). Each test then checks the message
 * types in order, their decompressed text and the requests the source saw.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Apache.Hive.Service.Rpc.Thrift;
using BelnoNex.Commands;
using BelnoNex.Configuration;
using BelnoNex.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Thrift;
using Thrift.Protocol;
using Thrift.Protocol.Entities;
using Thrift.Protocol.Utilities;
using Thrift.Transport;
using Thrift.Transport.Client;

namespace BelnoNex.Tests;

/// <summary>
/// One ingest job per REST/API provider key, run as the program runs it: the operation comes from
/// OperationFactory in the host IngestCommand builds, the input from the data-source config, and the
/// source is answered in the test process.
/// </summary>
public sealed class ProviderJobsApiTests : IDisposable
{
    /// <summary>
    /// Every Served route matches on this host. Route keys carry the request's host without scheme
    /// or port, so a connection URL with port 19530 still yields keys starting with this address.
    /// </summary>
    private const string Host = "203.0.113.10";

    /// <summary>
    /// Each test instance gets its own temporary folder for the config, the working folder and any
    /// fixture files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("provider-jobs-api-").FullName;

    /// <summary>
    /// xUnit creates a new instance per test, so each test deletes only its own folder,
    /// recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Answers requests in the test process: the route gets "METHOD host/path?query" and the body and
    /// returns the JSON to send (null answers 404). A websocket's messages go to the route as
    /// "WS host/path" and the message (empty on connect), a null answer sending nothing.
    /// </summary>
    private sealed class Served(Func<string, string, string?> route) : HttpMessageHandler
    {
        /// <summary>
        /// Each plain HTTP request is logged as "&lt;key&gt; &lt;Authorization&gt; &lt;body&gt;". A
        /// bearer GET thus reads "GET host/path Bearer secret " with spaces around the token, which
        /// is what the " Bearer secret " checks rely on. Websocket handshakes are not logged. The
        /// list is locked because requests may arrive concurrently.
        /// </summary>
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request with an Upgrade header is a websocket handshake; its route key keeps only
            // the path and is prefixed with WS instead of the method.
            if (request.Headers.Upgrade.Count > 0)
                return await Upgrade(request, $"WS {request.RequestUri!.Host}{request.RequestUri.AbsolutePath}", ct);
            // The body is read before routing so POST routes can branch on it, as the graphql,
            // pipeline-run and statement routes do; a request without content passes "".
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            // Unescaping PathAndQuery lets routes be written with literal characters, so a query
            // like "?$skiptoken=p2" matches as typed even if the client percent-encoded it.
            var key = $"{request.Method} {request.RequestUri!.Host}{Uri.UnescapeDataString(request.RequestUri.PathAndQuery)}";
            lock (Requests) Requests.Add($"{key} {request.Headers.Authorization} {body}");
            var json = route(key, body);
            // A null route answer becomes a 404 with "{}" as its body. Any string is sent as a 200
            // labelled JSON whether or not it is JSON; the openapi route, for one, returns YAML.
            return new HttpResponseMessage(json is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json"),
                RequestMessage = request,
            };
        }

        // The upgraded connection is one end of a loopback pair; the route answers on the other.
        private async Task<HttpResponseMessage> Upgrade(HttpRequestMessage request, string key, CancellationToken ct)
        {
            // Port 0 lets the system pick a free loopback port; the listener is needed only until
            // its one connection is accepted.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            // The client end connects first; the accepted end is wrapped as the server-side
            // websocket the route task drives, and the client end's stream becomes the response
            // content.
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, ct);
            var socket = WebSocket.CreateFromStream((await listener.AcceptTcpClientAsync(ct)).GetStream(), new WebSocketCreationOptions { IsServer = true });
            _ = Task.Run(async () =>
            {
                var buffer = new byte[1 << 16];
                // message starts as "", so the route is asked once right after connect and can
                // send a greeting before anything arrives. Each later value is the text of one
                // received message.
                for (var message = ""; ; )
                {
                    // A null reply sends nothing, so a route can stay silent on messages it does
                    // not answer.
                    if (route(key, message) is { } reply)
                        await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, default);
                    var received = await socket.ReceiveAsync(buffer, default);
                    // A close from the client is answered by closing this side's output, which
                    // ends the task.
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
                        return;
                    }
                    message = Encoding.UTF8.GetString(buffer, 0, received.Count);
                }
            });
            // A 101 response whose content is the client end's stream hands the raw connection to
            // the caller's websocket.
            var response = new HttpResponseMessage(HttpStatusCode.SwitchingProtocols) { Content = new Connection(client.GetStream()) };
            response.Headers.Connection.Add("Upgrade");
            response.Headers.Upgrade.Add(new("websocket"));
            // The accept value is the base64 SHA-1 of the request's Sec-WebSocket-Key followed by
            // the handshake's fixed suffix; the client refuses the upgrade unless it matches.
            response.Headers.Add("Sec-WebSocket-Accept", Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(request.Headers.GetValues("Sec-WebSocket-Key").Single() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))));
            return response;
        }

        private sealed class Connection(Stream stream) : HttpContent
        {
            /// <summary>
            /// CreateContentReadStream hands out the network stream itself, which is writable as
            /// well as readable, so the caller's reads and writes reach the server end.
            /// TryComputeLength reports no length because the stream has no end until the
            /// connection closes.
            /// </summary>
            protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) => stream.CopyToAsync(target);
            protected override bool TryComputeLength(out long length) { length = 0; return false; }
            protected override Stream CreateContentReadStream(CancellationToken ct) => stream;
        }
    }

    /// <summary>The program's client seams, each handing out clients on the served handler.</summary>
    private sealed class Clients(HttpMessageHandler handler) : IProxyHttpClientFactory, IEntraHttpClientFactory
    {
        /// <summary>
        /// Every client is built with disposeHandler false, so disposing one leaves the shared
        /// Served handler usable for the next.
        /// </summary>
        public HttpClient GetClient(string proxyHost, string proxyPort) => new(handler, false);
        public HttpClient GetClient(string proxyProtocol, string proxyHost, string proxyPort, bool? bypassOnLocal = false) => new(handler, false);
        public HttpClient Create(MicrosoftEntraConnectionOptions options) => new(handler, false);
        /// <summary>
        /// The proxy factory's raw handler is the Served handler too, so code building its own
        /// client from it is routed the same way.
        /// </summary>
        public HttpMessageHandler GetHandler(string proxyHost, string proxyPort) => handler;
    }

    /// <summary>
    /// Error holds the run's exception, if any, next to whatever results were written before it.
    /// </summary>
    private sealed record Job(List<QueryResult> Results, Exception? Error)
    {
        /// <summary>
        /// One entry per result, in channel order, so a message type yielded twice (the two dbt_job
        /// results) appears twice.
        /// </summary>
        public IEnumerable<string> Types => Results.Select(r => r.MessageType);

        /// <summary>The written rows (or document) of the given message type, decompressed.</summary>
        public string Text(string messageType) => string.Join("\n", Results.Where(r => r.MessageType == messageType)
            .SelectMany(r => r.Paths)
            .Select(p =>
            {
                // Each result file is gzip. The full texts of all files of the type are joined
                // with newlines, so JArray.Parse on Text works only when the type wrote a single
                // file.
                using var reader = new StreamReader(new GZipStream(File.OpenRead(p.Path), CompressionMode.Decompress));
                return reader.ReadToEnd();
            }));
    }

    /// <summary>
    /// Writes the data-source config a user would write, builds the ingest host from it, and runs the
    /// key's operation the way ExternalLoadRunner does, reading the results back from the channel.
    /// </summary>
    private async Task<Job> Ingest(string key, object connection, object? settings = null,
        (string Key, string? Query)[]? messageTypes = null, Served? served = null)
    {
        // The config is rewritten on every call, so a test running Ingest several times gets each
        // run's own connection and settings. ExtractOnly is set, and the working folder sits under
        // the test folder.
        var config = Path.Combine(_dir, "config.json");
        await File.WriteAllTextAsync(config, JObject.FromObject(new
        {
            General = new { WorkingFolder = Path.Combine(_dir, "work"), ExtractOnly = true },
            DataSource = new { ProviderKey = key, Uuid = Guid.NewGuid(), Connection = connection, Settings = settings ?? new { } },
            MessageTypes = (messageTypes ?? []).Select(m => new { m.Key, m.Query }),
        }).ToString());
        // Without a Served handler every HTTP request gets a 404, which suits jobs that reach
        // their source through their own listener or through files.
        served ??= new Served((_, _) => null);

        using var host = IngestCommand.CreateHostBuilder(new IngestOptions { DataSourceConfigurationPath = config },
                new LogFormatSetting("text", "default"), _dir)
            .ConfigureServices(services =>
            {
                // ConfigureHttpClientDefaults makes every client from the HTTP client factory use
                // the Served handler as its primary handler; the three registrations after it
                // cover the program's proxy and Entra client seams and any direct
                // HttpMessageHandler dependency.
                services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => served));
                services.AddScoped<IProxyHttpClientFactory>(_ => new Clients(served));
                services.AddScoped<IEntraHttpClientFactory>(_ => new Clients(served));
                services.AddSingleton<HttpMessageHandler>(served);
            })
            .Build();
        using var scope = host.Services.CreateScope();
        // GetOperation picks the operation registered for the provider key. The
        // ExternalLoadConfiguration is the one the host built from the config file above, run as a
        // full load with run id "run-1".
        var operation = scope.ServiceProvider.GetRequiredService<OperationFactory>().GetOperation(key);
        var input = new ExternalLoadInput(scope.ServiceProvider.GetRequiredService<ExternalLoadConfiguration>(), IngestionFormatType.Full, "run-1");
        var progress = new OperationProgressWriter(scope.ServiceProvider.GetRequiredService<RuntimeIngestionLogger>());

        // Run is started but not awaited, so its writes to the progress channel are read as they
        // arrive. ReadAllAsync ends only once the channel is completed; after that the run's
        // outcome is awaited.
        var run = operation.Run(input, progress);
        var results = new List<QueryResult>();
        await foreach (var result in progress.Channel.Reader.ReadAllAsync())
            results.Add(result);
        try
        {
            await run;
            return new Job(results, null);
        }
        catch (Exception e)
        {
            // A failed run is not rethrown. Its exception goes into the Job with the results
            // already read, so tests can assert on the error text or on partial output.
            return new Job(results, e);
        }
    }

    // ── JsonRestQueryApiOperation ────────────────────────────────────────────

    [Fact]
    public async Task Dbt_lists_projects_environments_and_jobs_then_asks_the_users_graphql_per_job()
    {
        // Arms are tried in order, so the offset=1 page arm must come before the generic projects
        // arm, whose prefix it also matches. Each page reports count 1 of total_count 2, which
        // makes the job fetch the second page. The graphql arm echoes the request's variables back
        // as its data, so the dbt_job rows show which job id each query carried.
        var served = new Served((key, body) => key switch
        {
            _ when key.StartsWith($"GET {Host}/api/v3/accounts/7/projects/?offset=1") =>
                """{"data": [{"id": 2, "name": "hr"}], "extra": {"pagination": {"count": 1, "total_count": 2}}}""",
            _ when key.StartsWith($"GET {Host}/api/v3/accounts/7/projects/?") =>
                """{"data": [{"id": 1, "name": "sales"}], "extra": {"pagination": {"count": 1, "total_count": 2}}}""",
            _ when key.StartsWith($"GET {Host}/api/v3/accounts/7/projects/1/environments/") => """{"data": [{"id": 10, "name": "prod"}]}""",
            _ when key.StartsWith($"GET {Host}/api/v2/accounts/7/jobs/") => """{"data": [{"id": 100, "name": "nightly"}, {"id": 101, "name": "hourly"}]}""",
            $"POST {Host}/graphql" => new JObject { ["data"] = JObject.Parse(body)["variables"] }.ToString(),
            _ => null,
        });

        // AccountId 7 appears in every route path. ProjectFilterRegexp "^sales$" keeps project 1
        // (sales) and drops project 2 (hr). The one user query is run once per listed job, for 100
        // and 101.
        var job = await Ingest("core_dbt", new { ApiUrl = $"http://{Host}", GraphqlUrl = $"http://{Host}", AuthToken = "tok" },
            new { AccountId = "7", ProjectFilterRegexp = "^sales$", ScanOnlyProductionDeploymentType = true },
            [("dbt_job", "query Job($jobId: BigInt!) { job(id: $jobId) { id } }")], served);

        Assert.Null(job.Error);
        // The two trailing dbt_job entries are one result per listed job.
        Assert.Equal(["core_dbt_api_projects", "core_dbt_api_environments", "core_dbt_api_jobs", "dbt_job", "dbt_job"], job.Types);
        // The second page of projects is read, but the filter keeps only sales: its production environments alone are asked for.
        Assert.Contains(served.Requests, r => r.Contains("projects/?offset=1"));
        // Assert.Single shows environments were asked for one project only, with the production
        // filter in that request's query.
        Assert.Contains("deployment_type=production", Assert.Single(served.Requests, r => r.Contains("/environments/")));
        Assert.Contains("nightly", job.Text("core_dbt_api_jobs"));
        // Spaces are stripped before matching because the written JSON may be indented. The job id
        // goes into the variables as the string "101", not a number.
        Assert.Contains("\"jobId\":\"101\"", job.Text("dbt_job").Replace(" ", ""));
    }

    [Fact]
    public async Task Keboola_lists_the_storage_of_each_configured_project()
    {
        // Longer paths precede their prefixes, since StartsWith would let the shorter one catch
        // both: the tables arm comes before buckets, and the versions arm before components.
        // Bucket in.c-crm leads to its table, and component ex-db's configuration 55 leads to its
        // versions.
        var served = new Served((key, _) => key switch
        {
            _ when key.StartsWith($"GET {Host}/v2/storage/dev-branches") => """[{"id": 1, "name": "main"}]""",
            _ when key.StartsWith($"GET {Host}/v2/storage/buckets/in.c-crm/tables") => """[{"id": "in.c-crm.accounts"}]""",
            _ when key.StartsWith($"GET {Host}/v2/storage/buckets") => """[{"id": "in.c-crm"}]""",
            _ when key.StartsWith($"GET {Host}/v2/storage/branch/default/components/ex-db/configs/55/versions") => """[{"version": 1}]""",
            _ when key.StartsWith($"GET {Host}/v2/storage/branch/default/components") => """[{"id": "ex-db", "configurations": [{"id": "55"}]}]""",
            _ when key.StartsWith($"GET {Host}/search/jobs") => """[{"id": "900"}]""",
            _ => null,
        });

        // One project with its own token; no message types are given, and the job writes branches,
        // buckets, tables, components, versions and jobs in that order.
        var job = await Ingest("core_keboola", new { ApiUrl = $"http://{Host}", Projects = new[] { new { Id = 3, Name = "crm", Token = "ptok" } } },
            served: served);

        Assert.Null(job.Error);
        Assert.Equal(["core_keboola_branch", "core_keboola_bucket", "core_keboola_table", "core_keboola_component", "core_keboola_version", "core_keboola_job"],
            job.Types);
        Assert.Contains("in.c-crm.accounts", job.Text("core_keboola_table"));
    }

    [Fact]
    public async Task Databricks_yields_the_named_catalog_and_its_schemas()
    {
        // The catalogs/main arm precedes the catalog listing. The fallback answers "{}" rather
        // than 404, so calls the test does not name still succeed with empty content.
        var served = new Served((key, _) => key switch
        {
            _ when key.StartsWith($"GET {Host}/api/2.1/unity-catalog/catalogs/main") => """{"name": "main", "owner": "admins"}""",
            _ when key.StartsWith($"GET {Host}/api/2.1/unity-catalog/catalogs") => """{"catalogs": [{"name": "main"}, {"name": "other"}]}""",
            _ when key.StartsWith($"GET {Host}/api/2.1/unity-catalog/schemas") => """{"schemas": [{"name": "information_schema"}, {"name": "sales"}]}""",
            _ when key.StartsWith($"GET {Host}/api/2.1/unity-catalog/tables") => """{"tables": [{"name": "orders", "table_type": "MANAGED"}]}""",
            _ => "{}",
        });

        // CatalogNames limits the job to main. No request may mention the other catalog, while the
        // orders table listed under its schemas lands in the schema rows.
        var job = await Ingest("core_databricks", new { ApiUrl = $"https://{Host}", AuthToken = "dapi-test" },
            new { CatalogNames = new[] { "main" } }, served: served);

        Assert.Null(job.Error);
        Assert.Equal(["core_databricks_api_catalog", "core_databricks_api_schema"], job.Types);
        Assert.Contains("orders", job.Text("core_databricks_api_schema"));
        Assert.DoesNotContain(served.Requests, r => r.Contains("other"));
    }

    /// <summary>
    /// Answers the sign-in discovery request and both token endpoint forms, the token valid for
    /// 3600 seconds. For anything else it returns null, so callers fall through with ?? to their
    /// own routes.
    /// </summary>
    private static string? SignIn(string key) =>
        key.Contains("/discovery/instance") ? """{"tenant_discovery_endpoint":"https://login.microsoftonline.com/tenant-1/v2.0/.well-known/openid-configuration","api-version":"1.1","metadata":[{"preferred_network":"login.microsoftonline.com","preferred_cache":"login.windows.net","aliases":["login.microsoftonline.com","login.windows.net"]}]}"""
        : key.Contains("/oauth2/v2.0/token") || key.Contains("/oauth2/token") ? """{"token_type":"Bearer","expires_in":3600,"ext_expires_in":3600,"access_token":"token-1"}"""
        : null;

    [Fact]
    public async Task MicrosoftEntra_signs_in_and_writes_groups_users_and_memberships()
    {
        const string reporting = "22222222-2222-2222-2222-222222222222";
        // Arms run from most to least specific. The servicePrincipal members cast comes before
        // plain members, and g1's calls come before the catch-all groups/ arm, which answers other
        // groups such as g2 with an empty value. The skiptoken page comes before the first groups
        // page. The first page's nextLink leads to g2. g1's app role assignment points at the
        // reporting service principal, whose lookup gives the name Reporting.
        var served = new Served((key, _) => SignIn(key) ?? (key switch
        {
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/members/graph.servicePrincipal") =>
                """{"value":[{"id":"sp1","displayName":"Robot","appId":"app-1"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/members") =>
                """{"value":[{"@odata.type":"#microsoft.graph.user","id":"u1","displayName":"Ann"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/g1/appRoleAssignments") =>
                $$"""{"value":[{"id":"ra1","resourceId":"{{reporting}}","appRoleId":"00000000-0000-0000-0000-000000000000"}]}""",
            _ when key.StartsWith($"GET graph.microsoft.com/v1.0/servicePrincipals/{reporting}") =>
                $$"""{"id":"{{reporting}}","displayName":"Reporting","appId":"app-2","accountEnabled":true}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups/") => """{"value":[]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups?$skiptoken=p2") => """{"value":[{"id":"g2","displayName":"Builders"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/groups") =>
                """{"value":[{"id":"g1","displayName":"Analysts"}],"@odata.nextLink":"https://graph.microsoft.com/v1.0/groups?$skiptoken=p2"}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/users") => """{"value":[{"id":"u1","displayName":"Ann"}]}""",
            _ when key.StartsWith("GET graph.microsoft.com/v1.0/") => """{"value":[]}""",
            _ => null,
        }));

        // Only client credentials are given: SignIn answers the token requests, and every later
        // call goes to the graph host.
        var job = await Ingest("core_microsoft_entra", new { TenantId = "tenant-1", ClientId = "client-1", ClientSecret = "secret-1" }, served: served);

        Assert.Null(job.Error);
        Assert.Equal(
            ["core_microsoft_entra_membership_api", "core_microsoft_entra_group_api", "core_microsoft_entra_user_api",
             "core_microsoft_entra_application_api", "core_microsoft_entra_service_principal_api"], job.Types);
        // Both pages of groups are read; the first group's user and service-principal members and assigned application come along.
        Assert.All(new[] { "Analysts", "Builders" }, group => Assert.Contains(group, job.Text("core_microsoft_entra_group_api")));
        // The membership rows carry the user u1, the service principal's appId app-1 and the name
        // of the assigned application, Reporting.
        Assert.All(new[] { "u1", "app-1", "Reporting" }, part => Assert.Contains(part, job.Text("core_microsoft_entra_membership_api")));
    }

    // ── FileRestApiDataOperation ─────────────────────────────────────────────

    [Fact]
    public async Task Airflow_writes_the_connections_and_tasks_the_user_asks_for()
    {
        // Routes switch on the path alone, with the query cut at "?". The datasets endpoint
        // answers 404 while assets is served. The DAG source defines report reading the raw.csv
        // dataset, and, inside an if, go triggering DAG next.
        var served = new Served((key, _) => key.Split('?')[0] switch
        {
            $"GET {Host}/api/v2/version" => """{"version": "3.0.1"}""",
            $"GET {Host}/api/v2/connections" => """{"connections": [{"connection_id": "pg", "conn_type": "postgres", "host": "db", "port": 5432}]}""",
            $"GET {Host}/api/v2/datasets" => null,
            $"GET {Host}/api/v2/assets" => """{"assets": [{"uri": "s3://bucket/raw.csv", "producing_tasks": [{"dag_id": "etl", "task_id": "load"}]}]}""",
            $"GET {Host}/api/v2/dags" => """{"dags": [{"dag_id": "etl", "is_paused": false}]}""",
            $"GET {Host}/api/v2/dags/etl/tasks" => """{"tasks": [{"task_id": "load", "downstream_task_ids": ["report"]}, {"task_id": "report"}]}""",
            $"GET {Host}/api/v2/dagSources/etl" => new JObject { ["content"] = """
                with DAG("etl"):
                    report = BashOperator(task_id="report", inlets=[Dataset("s3://bucket/raw.csv")])
                    if True:
                        go = TriggerDagRunOperator(task_id="go", trigger_dag_id="next")
                """ }.ToString(),
            _ when key.StartsWith($"GET {Host}/api/v2/") => "{}",
            _ => null,
        });
        // Every type is requested with no query, and job.Types must list them in this order.
        string[] types = ["core_airflow_instance", "core_airflow_connection", "core_airflow_task", "core_airflow_data_lineage",
            "core_airflow_task_dependency", "core_airflow_conditional_lineage"];
        // Node keys as the job writes them: a task is task|host|dag|task. The dataset is
        // dataset|host| followed by the first 12 hex digits, in lower case, of the MD5 of its URI.
        string TaskKey(string name) => $"task|{Host}|etl|{name}";
        var dataset = $"dataset|{Host}|" + Convert.ToHexString(MD5.HashData("s3://bucket/raw.csv"u8))[..12].ToLowerInvariant();

        var job = await Ingest("core_airflow", new { Hostname = $"http://{Host}", Username = "", Password = "", ApiToken = "secret" },
            messageTypes: types.Select(t => (t, (string?)null)).ToArray(), served: served);
        // Each lineage row's first two columns, joined with ">", give one edge from source to
        // target.
        IEnumerable<string> Edges(string type) => JArray.Parse(job.Text(type)).Select(r => $"{r[0]}>{r[1]}");

        Assert.Null(job.Error);
        Assert.Equal(types, job.Types);
        Assert.Contains("\"3.0.1\"", job.Text("core_airflow_instance"));
        Assert.Contains($"connection|{Host}|pg", job.Text("core_airflow_connection"));
        // load and report are the two tasks of the etl tasks answer.
        Assert.Equal(2, job.Results.Single(r => r.MessageType == "core_airflow_task").QueryStatistics.AddedRowCount);
        // The asset's producing task load writes the dataset, and report's inlet reads it, which
        // gives two edges through the dataset node.
        Assert.Equal([$"{TaskKey("load")}>{dataset}", $"{dataset}>{TaskKey("report")}"], Edges("core_airflow_data_lineage"));
        Assert.Equal([$"{TaskKey("load")}>{TaskKey("report")}"], Edges("core_airflow_task_dependency"));
        // The trigger nested under the if is reported as conditional lineage from task go to the
        // dag|host|next node.
        Assert.Equal([$"{TaskKey("go")}>dag|{Host}|next"], Edges("core_airflow_conditional_lineage"));
        // With username and password empty, the ApiToken is sent as a bearer token on every
        // request, the version call included.
        Assert.All(served.Requests, r => Assert.Contains(" Bearer secret ", r));
    }

    [Fact]
    public async Task Soda_writes_the_checks_of_the_datasets()
    {
        // The c1 results arm precedes the checks arm it shares a prefix with. Every page says last
        // true, so each listing takes one request.
        var served = new Served((key, _) => key switch
        {
            _ when key.StartsWith($"GET {Host}/api/v1/test-login") => """{"organisationName": "Acme"}""",
            _ when key.StartsWith($"GET {Host}/api/v1/datasources") => """{"content": [{"id": "s1", "name": "wh", "type": "postgres"}], "last": true}""",
            _ when key.StartsWith($"GET {Host}/api/v1/datasets") =>
                """{"content": [{"id": "d1", "name": "orders", "datasetQualifiedName": "wh/public/orders", "datasource": {"name": "wh"}, "checks": 1}], "last": true}""",
            _ when key.StartsWith($"GET {Host}/api/v1/checks/c1/results") => """{"content": [], "last": true}""",
            _ when key.StartsWith($"GET {Host}/api/v1/checks") =>
                """{"content": [{"id": "c1", "name": "orders not empty", "definition": "checks for orders:\n  - row_count > 0", "evaluationStatus": "fail", "datasets": [{"id": "d1"}]}], "last": true}""",
            _ when key.StartsWith($"GET {Host}/api/v1/") => """{"content": [], "last": true}""",
            _ => null,
        });

        var job = await Ingest("core_soda", new { ApiKeyId = "id", ApiKeySecret = "secret", BaseUrl = $"http://{Host}", InstanceName = "acme" },
            new { ScanColumns = "none" }, [("core_soda_check", null)], served);

        Assert.Null(job.Error);
        // Check keys join InstanceName acme and check id c1.
        Assert.Contains("chk|acme|c1", job.Text("core_soda_check"));
    }

    [Fact]
    public async Task Metabase_writes_the_tables_of_its_databases()
    {
        // The two database arms match the whole key, so a query string on either would fall to the
        // "[]" default. Search answers empty with total 0.
        var served = new Served((key, _) => key switch
        {
            $"GET {Host}/api/database" => """{"data":[{"id":1,"name":"Warehouse"}]}""",
            $"GET {Host}/api/database/1/metadata" =>
                """{"id":1,"name":"Warehouse","engine":"postgres","tables":[{"id":10,"name":"orders","schema":"public","fields":[{"id":100,"name":"amount","base_type":"type/Decimal"}]}]}""",
            _ when key.StartsWith($"GET {Host}/api/search") => """{"data":[],"total":0}""",
            _ => "[]",
        });

        var job = await Ingest("core_metabase", new { Hostname = $"http://{Host}", ApiKey = "key-1" },
            messageTypes: [("core_metabase_table", null), ("core_metabase_field", null)], served: served);

        Assert.Null(job.Error);
        // Table id 10 and field id 100 from the metadata answer become the keys table|10 and
        // field|100.
        Assert.Contains("table|10", job.Text("core_metabase_table"));
        Assert.Contains("field|100", job.Text("core_metabase_field"));
    }

    [Fact]
    public async Task Visehub_signs_in_and_writes_the_sap_objects_of_the_site()
    {
        const string objects = """[{"id":11,"name":"Material"},{"id":12,"name":"Customer"}]""";
        // The token POST trades the ApiKey for an access token. Site domain main is the first path
        // segment of every later call. Both object listings return the same two objects.
        var served = new Served((key, _) => key switch
        {
            $"POST {Host}/cas/token" => """{"access_token":"token-1","expires_in":300}""",
            $"GET {Host}/main/api/reports/sites/" => """[{"id":1,"domain":"main","name":"Main site","system":"S4"}]""",
            $"GET {Host}/main/api/reports/clients/" => """[{"id":9,"name":"Acme"}]""",
            $"GET {Host}/main/api/manager/sap_object_list/" => objects,
            $"GET {Host}/main/api/reports/object_list/sap_object/" => objects,
            $"GET {Host}/main/api/reports/scorecard/" => """{"objects":[],"meta":{"total_count":0}}""",
            $"GET {Host}/main/api/reports/validation_rules/catalog/" => """{"rules":[],"total":0}""",
            $"GET {Host}/main/api/reports/progress/" => """{"x_axis":[],"y_axis":[]}""",
            _ when key.StartsWith($"GET {Host}/main/api/") => "[]",
            _ => null,
        });

        var job = await Ingest("core_visehub_dmw", new { Host = $"http://{Host}", ApiKey = "refresh-1" },
            messageTypes: [("core_visehub_dmw_sap_object", null)], served: served);

        Assert.Null(job.Error);
        // Only one message type was asked for, so Single finds its result. The two objects count
        // once even though two listings return them.
        Assert.Equal(2, job.Results.Single().QueryStatistics.AddedRowCount);
        // The key joins the site domain main and Customer's id 12.
        Assert.Contains("sapobj:main|12", job.Text("core_visehub_dmw_sap_object"));
    }

    [Fact]
    public async Task OpenApi_reads_the_served_document_into_its_schemas()
    {
        const string spec = """
            openapi: 3.0.3
            info: { title: Pets, version: 1.0.0 }
            components:
              schemas:
                Pet: { type: object, properties: { name: { type: string } } }
            paths:
              /pets:
                get:
                  operationId: listPets
                  responses:
                    '200':
                      description: Pets
                      content:
                        application/json:
                          schema: { type: array, items: { $ref: '#/components/schemas/Pet' } }
            """;
        // Only the spec URL is answered, its YAML sent as a 200 body; the schema rows come from
        // the Pet component.
        var served = new Served((key, _) => key.EndsWith("/spec/openapi.yaml") ? spec : null);

        var job = await Ingest("core_openapi", new { Url = $"http://{Host}/spec/openapi.yaml" },
            messageTypes: [("core_openapi_schema", null)], served: served);

        Assert.Null(job.Error);
        Assert.Contains("Pet", job.Text("core_openapi_schema"));
    }

    [Fact]
    public async Task ConfluentKafka_writes_the_topics_of_the_cluster()
    {
        // The clusters key serves both as a constant pattern for the listing and as the prefix of
        // the topics key. ClusterApi is given as a bare host, and the requests still arrive with
        // that host in their key.
        const string cluster = $"GET {Host}/kafka/v3/clusters";
        var served = new Served((key, _) => key switch
        {
            cluster => """{ "data": [ { "cluster_id": "lkc-1" } ], "metadata": { "next": null } }""",
            $"{cluster}/lkc-1/topics" => """{ "data": [ { "topic_name": "orders", "partitions_count": 6, "replication_factor": 3 } ], "metadata": {} }""",
            _ => """{ "data": [] }""",
        });

        var job = await Ingest("core_confluent_kafka", new { ClusterApi = Host, ClusterName = "prod", ClusterApiKey = "ck", ClusterApiSecret = "cs" },
            messageTypes: [("core_confluent_kafka_topic", null)], served: served);

        Assert.Null(job.Error);
        // Topic keys join ClusterName prod and the topic name orders.
        Assert.Contains("prod|orders|#|tp", job.Text("core_confluent_kafka_topic"));
    }

    [Fact]
    public async Task Tableau_signs_in_and_writes_the_databases_the_metadata_api_pages_through()
    {
        // Sign-in is answered on API 3.8 with site-1 and a token, and REST listings on 3.7 report
        // zero items. The metadata graphql is split by body: only the databasesConnection query
        // gets nodes, and hasNextPage false ends its paging.
        var served = new Served((key, body) => key switch
        {
            $"POST {Host}/api/3.8/auth/signin" => """{"credentials": {"site": {"id": "site-1"}, "token": "tab-token", "user": {"id": "user-1"}}}""",
            $"POST {Host}/api/metadata/graphql" when body.Contains("databasesConnection") =>
                """{"data": {"databasesConnection": {"nodes": [{"id": "db-1", "name": "warehouse", "connectionType": "postgres"}], "pageInfo": {"hasNextPage": false}}}}""",
            $"POST {Host}/api/metadata/graphql" => """{"data": {}}""",
            _ when key.StartsWith($"GET {Host}/api/3.7/") => """{"pagination": {"totalAvailable": 0, "pageSize": 100}}""",
            _ => null,
        });

        var job = await Ingest("core_tableau", new { Host = $"http://{Host}", SiteName = "main", TokenName = "scanner", TokenSecret = "pat" },
            messageTypes: [("database", null), ("core_tableau_site", null)], served: served);

        Assert.Null(job.Error);
        // The types follow the order of the requested message types, database first.
        Assert.Equal(["database", "core_tableau_site"], job.Types);
        Assert.Contains("warehouse", job.Text("database"));
        Assert.Contains("site-1", job.Text("core_tableau_site"));
    }

    [Fact]
    public async Task Qlik_writes_the_spaces_of_the_tenant_over_every_page_and_by_default_every_app()
    {
        // Each app's engine greets on connect, opens the app and lays it out without sheets, with one table listing no fields.
        static string Engine(string app, string message) => message == "" ? """{"method": "OnConnected"}""" : JObject.Parse(message)["method"]!.ToString() switch
        {
            "OpenDoc" or "GetObject" => """{"result": {"qReturn": {"qHandle": 1}}}""",
            "GetAppLayout" => JObject.FromObject(new { result = new { qLayout = new { id = app, qTitle = $"App {app}" } } }).ToString(),
            "GetLayout" => """{"result": {"qLayout": {"tables": [{"tableName": "orders", "connectionInfo": {"name": "dw"}}]}}}""",
            _ => """{"result": {}}""",
        };
        // key[^2..] takes the last two characters of the websocket key, which is the app id a1 or
        // a2 at the end of its path. body is the received message, empty on connect. The first
        // spaces page links to the second through a relative href.
        var served = new Served((key, body) => key switch
        {
            $"GET {Host}/api/v1/spaces?" => """{"data": [{"id": "s1", "name": "Finance"}], "links": {"next": {"href": "/api/v1/spaces?next=p2"}}}""",
            $"GET {Host}/api/v1/spaces?next=p2" => """{"data": [{"id": "s2", "name": "Sales"}], "links": {}}""",
            $"GET {Host}/api/v1/items?resourceType=app" => """{"data": [{"resourceId": "a1"}, {"resourceId": "a2"}], "links": {}}""",
            _ when key.StartsWith($"WS {Host}/app/") => Engine(key[^2..], body),
            _ => """{"data": [], "links": {}}""",
        });

        // Host is given bare and no app filter is set, so every app the items listing names is
        // opened.
        var job = await Ingest("core_qlik", new { Host, Token = "key-1" }, messageTypes: [("core_qlik_space", null), ("core_qlik_app", null)], served: served);

        Assert.Null(job.Error);
        Assert.Equal(2, job.Results.First(r => r.MessageType == "core_qlik_space").QueryStatistics.AddedRowCount);
        Assert.Contains("Sales", job.Text("core_qlik_space"));
        // Each app row's first column is its id, in the order the items listing gave them.
        Assert.Equal(["a1", "a2"], JArray.Parse(job.Text("core_qlik_app")).Select(r => (string)r[0]!));
        // Served does not log websocket handshakes, so every logged request is a REST call under
        // api/v1.
        Assert.All(served.Requests, r => Assert.StartsWith($"GET {Host}/api/v1/", r));
    }

    [Fact]
    public async Task AmazonS3_lists_the_buckets_and_files_of_each_configured_region_once()
    {
        // The connection has no endpoint option (ServiceUrl stays out of the JSON); the endpoint a user
        // points the AWS SDK at through its environment is answered on loopback in this process.
        const string ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        // A free port is found by binding port 0 and stopping the listener at once; that port then
        // goes into the HttpListener prefix, which names a fixed port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // The server answers path-style requests: "" is the bucket listing, /east and /west take
        // location or list-type=2 queries, and HEAD covers the one file. An empty
        // LocationConstraint means us-east-1, so east belongs to us-east-1 and west to eu-west-1.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The trailing slash is trimmed so the root request maps to "" and bucket paths
                // match with or without it.
                var (method, path, query) = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath.TrimEnd('/'), context.Request.Url.Query);
                var xml = (method, path) switch
                {
                    ("GET", "") => $"<ListAllMyBucketsResult xmlns=\"{ns}\"><Owner><ID>o</ID></Owner><Buckets>" +
                                   "<Bucket><Name>east</Name><CreationDate>2024-01-02T03:04:05.000Z</CreationDate></Bucket>" +
                                   "<Bucket><Name>west</Name><CreationDate>2024-01-02T03:04:05.000Z</CreationDate></Bucket></Buckets></ListAllMyBucketsResult>",
                    ("GET", "/east") when query.Contains("location") => $"<LocationConstraint xmlns=\"{ns}\"/>",
                    ("GET", "/west") when query.Contains("location") => $"<LocationConstraint xmlns=\"{ns}\">eu-west-1</LocationConstraint>",
                    ("GET", "/west") when query.Contains("list-type=2") =>
                        $"<ListBucketResult xmlns=\"{ns}\"><Name>west</Name><KeyCount>0</KeyCount><IsTruncated>false</IsTruncated></ListBucketResult>",
                    ("GET", "/east") when query.Contains("list-type=2") =>
                        $"<ListBucketResult xmlns=\"{ns}\"><Name>east</Name><KeyCount>1</KeyCount><IsTruncated>false</IsTruncated>" +
                        "<Contents><Key>docs/a.csv</Key><Size>12</Size><ETag>\"e2\"</ETag><StorageClass>STANDARD</StorageClass><LastModified>2024-01-02T03:04:05.000Z</LastModified></Contents>" +
                        "</ListBucketResult>",
                    ("HEAD", "/east/docs/a.csv") => "",
                    _ => null,
                };
                // Any unmatched request gets a 404 with an S3 error body, so a call the test does
                // not expect fails in the SDK rather than hanging.
                context.Response.StatusCode = xml is null ? 404 : 200;
                context.Response.ContentType = "application/xml";
                var bytes = Encoding.UTF8.GetBytes(xml ?? "<Error><Code>NoSuchConfiguration</Code><Message>none</Message></Error>");
                // HEAD responses carry no body, so nothing is written for them.
                if (method != "HEAD") await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        // The variable is process-wide, which is why it is cleared in finally.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"http://127.0.0.1:{port}");
        try
        {
            // Two regions are configured with key authentication. No Served handler is passed
            // because the SDK's requests go to the HttpListener.
            var job = await Ingest("core_amazon_s3", new
            {
                ConnectionName = "prod", AuthMethod = "keys", AwsAccountId = "123456789012", AwsRegions = new[] { "us-east-1", "eu-west-1" },
                AccessKeyId = "AKIDTEST", SecretAccessKey = "secret"
            }, messageTypes: [("core_amazon_s3_bucket", null), ("core_amazon_s3_file_object", null)]);

            Assert.Null(job.Error);
            // One row per bucket and file, whichever region's client listed it.
            Assert.Equal(["bucket:west:eu-west-1", "bucket:east:us-east-1"], JArray.Parse(job.Text("core_amazon_s3_bucket")).Select(r => (string)r[0]!));
            Assert.Equal("file:east:docs/a.csv", (string)JArray.Parse(job.Text("core_amazon_s3_file_object")).Single()[0]!);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
        }
    }

    [Fact]
    public async Task ApacheKafka_builds_its_client_from_the_connection_and_refuses_a_missing_cluster_name()
    {
        // No broker here: the job is followed up to the admin client, built from the user's settings.
        var job = await Ingest("core_apache_kafka", new { BootstrapServers = "127.0.0.1:9", SecurityProtocol = "plaintext" },
            messageTypes: [("core_apache_kafka_topic", null)]);

        Assert.Empty(job.Results);
        // Without a ClusterName the job throws InvalidOperationException before writing any
        // result.
        Assert.Contains("Cluster Name is required", Assert.IsType<InvalidOperationException>(job.Error).Message);
    }

    /// <summary>
    /// Writes &lt;dir&gt;/&lt;name&gt;.json with every field at length 30 and each row as an array
    /// of strings.
    /// </summary>
    private static void BwTable(string dir, string name, string[] fields, params string[][] rows) =>
        File.WriteAllText(Path.Combine(dir, name + ".json"), new JObject
        {
            ["fields"] = new JArray(fields.Select(f => new JObject { ["name"] = f, ["length"] = 30 })),
            ["rows"] = new JArray(rows.Select(r => new JArray(r.Cast<object>().ToArray()))),
        }.ToString());

    [Fact]
    public async Task SapBw_in_fixture_mode_writes_the_info_areas_of_the_local_tables()
    {
        var fixtures = Directory.CreateDirectory(Path.Combine(_dir, "fixtures")).FullName;
        // Of the three info areas only ZSALES and ZSUB have OBJVERS A; ZOLD with M is the row the
        // expected count of 2 leaves out. ZSUB's parent is ZSALES.
        BwTable(fixtures, "RSDAREA", ["INFOAREA", "INFOAREA_P", "OBJVERS"], ["ZSALES", "", "A"], ["ZSUB", "ZSALES", "A"], ["ZOLD", "", "M"]);
        BwTable(fixtures, "RSDAREAT", ["INFOAREA", "TXTLG", "LANGU", "OBJVERS"], ["ZSALES", "Sales", "E", "A"]);
        // Each ;-separated entry is a table name followed by its field names, written with no rows
        // so that every table the fixture mode reads exists.
        foreach (var table in ("RSDCUBE INFOCUBE CUBETYPE INFOAREA OBJVERS;RSDODSO ODSOBJECT INFOAREA OBJVERS;RSDIOBJ IOBJNM IOBJTP OBJVERS;" +
                               "RSDCUBEIOBJ INFOCUBE IOBJNM OBJVERS;RSDODSOIOBJ ODSOBJECT IOBJNM OBJVERS;RSDS DATASOURCE LOGSYS OBJVERS;" +
                               "RSTRAN TRANID SOURCETYPE SOURCENAME TARGETTYPE TARGETNAME OBJVERS;RSBKDTP DTP SRCTLOGO SRC TGTTLOGO TGT UPDMODE OBJVERS;" +
                               "RSRREPDIR COMPID COMPUID INFOCUBE COMPTYPE OBJVERS").Split(';'))
        {
            var parts = table.Split(' ');
            BwTable(fixtures, parts[0], parts[1..]);
        }

        var job = await Ingest("core_sap_bw", new { Mode = "fixture", FixturePath = fixtures }, messageTypes: [("core_sap_bw_infoarea", null)]);

        Assert.Null(job.Error);
        Assert.Equal(2, job.Results.Single().QueryStatistics.AddedRowCount);
        // The key is the info area name followed by |#|ia.
        Assert.Contains("ZSUB|#|ia", job.Text("core_sap_bw_infoarea"));
    }

    // ── JsonRestApiOperation ─────────────────────────────────────────────────

    [Fact]
    public async Task SsasTabular_scripts_each_database_of_the_server_or_the_named_ones_and_reports_a_server_that_does_not_answer()
    {
        var server = Directory.CreateDirectory(Path.Combine(_dir, "ssas", "asazure___westeurope.asazure.windows.net_jobs")).FullName;
        foreach (var name in new[] { "Finance", "Sales" })
            await File.WriteAllTextAsync(Path.Combine(server, name + ".json"), $$"""
                {"name": "{{name}}", "compatibilityLevel": 1600,
                 "model": {"tables": [{"name": "{{name}}_facts", "columns": [{"name": "amount"}]}], "dataSources": [{"name": "{{name}}_dw", "type": "structured"}]} }
                """);
        // ANALYSIS_SERVICES_ROOT points the job at the ssas folder. It is process-wide and is
        // cleared in finally.
        Environment.SetEnvironmentVariable("ANALYSIS_SERVICES_ROOT", Path.Combine(_dir, "ssas"));
        try
        {
            var connection = new { DataSource = "asazure://westeurope.asazure.windows.net/jobs" };
            // Three runs: every database of the server; database level with IncludedDatabases
            // "Missing" and Sales, of which only Sales has a file; and a DataSource whose folder
            // does not exist.
            var all = await Ingest("core_ssas_tabular", connection, messageTypes: [("core_ssas_tabular_api_model", null)]);
            var named = await Ingest("core_ssas_tabular", connection, new { PermissionLevel = "database", IncludedDatabases = new[] { "Missing", "Sales" } },
                [("core_ssas_tabular_api_model", null)]);
            var absent = await Ingest("core_ssas_tabular", new { DataSource = "asazure://westeurope.asazure.windows.net/other" },
                messageTypes: [("core_ssas_tabular_api_model", null)]);

            Assert.Null(all.Error);
            Assert.All(new[] { "Finance_facts", "Finance_dw", "Sales_facts", "Sales_dw" }, part => Assert.Contains(part, all.Text("core_ssas_tabular_api_model")));
            Assert.Null(named.Error);
            Assert.Contains("Sales_facts", named.Text("core_ssas_tabular_api_model"));
            Assert.DoesNotContain("Finance", named.Text("core_ssas_tabular_api_model"));
            // The server named other has no folder, so that job fails with a connection error
            // instead of writing an empty result.
            Assert.Contains("Could not establish connection", absent.Error?.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANALYSIS_SERVICES_ROOT", null);
        }
    }

    [Fact]
    public async Task PowerBi_signs_in_and_writes_the_scan_of_the_workspaces()
    {
        const string workspace = "11111111-1111-1111-1111-111111111111";
        // The scan runs in steps: modified workspaces, getInfo starting scan-1, scanStatus
        // reporting Succeeded, then scanResult. Routes switch on the path alone, and the default
        // answers an empty value list.
        var served = new Served((key, _) => SignIn(key) ?? (key.Split('?')[0] switch
        {
            "GET api.powerbi.com/v1.0/myorg/admin/groups" => $$"""
                {"value": [{"id": "{{workspace}}", "name": "Finance", "type": "Workspace", "state": "Active",
                  "reports": [{"id": "22222222-2222-2222-2222-222222222222", "name": "Revenue"}], "dashboards": [], "datasets": [], "dataflows": [], "workbooks": []}]}
                """,
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/modified" => $$"""[{"id": "{{workspace}}"}]""",
            "POST api.powerbi.com/v1.0/myorg/admin/workspaces/getInfo" => """{"id": "scan-1", "status": "NotStarted"}""",
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanStatus/scan-1" => """{"id": "scan-1", "status": "Succeeded"}""",
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanResult/scan-1" =>
                $$"""{"workspaces": [{"id": "{{workspace}}", "name": "Finance", "reports": [{"id": "r1", "name": "Revenue"}]}]}""",
            _ => """{"value": []}""",
        }));

        var job = await Ingest("core_power_bi", new { TenantId = "tenant-1", ClientId = "client-1", ClientSecret = "secret-1" },
            messageTypes: [("core_power_bi_scan_result", null)], served: served);

        Assert.Null(job.Error);
        Assert.Equal(["core_power_bi_scan_result"], job.Types);
        Assert.Contains("Revenue", job.Text("core_power_bi_scan_result"));
        // The written scan comes from the scanResult call for the scan id getInfo returned.
        Assert.Contains(served.Requests, r => r.StartsWith("GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanResult/scan-1"));
    }

    [Fact]
    public async Task AzureDataFactory_signs_in_and_writes_each_factory_with_its_pipelines()
    {
        // factories is the resource-group path used for one factory's calls; listing is the
        // subscription-wide factory list.
        const string factories = "management.azure.com/subscriptions/sub-1/resourceGroups/rg1/providers/Microsoft.DataFactory/factories";
        const string listing = "management.azure.com/subscriptions/sub-1/providers/Microsoft.DataFactory/factories";
        // The listing's first page names adf2, which the settings leave out; adf1 comes on the nextLink page.
        var served = new Served((key, body) => SignIn(key) ?? (key.Split('?')[0] switch
        {
            $"GET {listing}" when key.EndsWith("&page=2") =>
                """{"value": [{"id": "/subscriptions/sub-1/resourceGroups/rg1/providers/Microsoft.DataFactory/factories/adf1", "name": "adf1"}]}""",
            $"GET {listing}" => $$"""
                {"value": [{"id": "/subscriptions/sub-1/resourceGroups/rg2/providers/Microsoft.DataFactory/factories/adf2", "name": "adf2"}],
                 "nextLink": "https://{{listing}}?api-version=2018-06-01&page=2"}
                """,
            $"GET {factories}/adf1/pipelines" => """{"value": [{"name": "load_orders", "properties": {"activities": []}}]}""",
            $"POST {factories}/adf1/queryPipelineRuns" => body.Contains("\"continuationToken\":\"c2\"")
                ? """{"value": [{"runId": "run-2"}], "continuationToken": null}"""
                : """{"value": [{"runId": "run-1"}], "continuationToken": "c2"}""",
            _ => """{"value": []}""",
        }));

        // The Factories setting names adf1 only.
        var job = await Ingest("core_azure_data_factory", new { TenantId = "tenant-1", ClientId = "client-1", ClientSecret = "secret-1", SubscriptionId = "sub-1" },
            new { Factories = new[] { new { Factory = "adf1" } } }, [("core_azure_data_factory_factory_api", null)], served);

        Assert.Null(job.Error);
        Assert.Equal(["core_azure_data_factory_factory_api"], job.Types);
        // Pipeline runs are paged by continuationToken. The first answer gives run-1 and token c2;
        // the request carrying c2 gets run-2 and a null token, which ends paging.
        Assert.All(new[] { "load_orders", "run-1", "run-2" }, part => Assert.Contains(part, job.Text("core_azure_data_factory_factory_api")));
        // No per-factory call reaches adf2.
        Assert.DoesNotContain(served.Requests, r => r.Contains("adf2/"));
    }

    [Fact]
    public async Task MicrosoftFabric_signs_in_and_writes_the_scan_and_the_items_of_the_tenant_then_with_lineage_its_dataflows()
    {
        const string workspace = "11111111-1111-1111-1111-111111111111";
        const string fabric = "api.fabric.microsoft.com/v1";
        // Builds a getDefinition answer whose parts each carry a path and, as an InlineBase64
        // payload, the base64 of the part's text.
        static string Definition(params (string Path, string Text)[] parts) => new JObject { ["definition"] = new JObject { ["parts"] = new JArray(parts.Select(p =>
            new JObject { ["path"] = p.Path, ["payloadType"] = "InlineBase64", ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Text)) })) } }.ToString();
        // The route reads type on each call, so setting it later changes the groups answer for the
        // third run without a new handler. Empty leaves the workspace untyped.
        var type = "";
        var served = new Served((key, _) => SignIn(key) ?? (key.Split('?')[0] switch
        {
            "GET api.powerbi.com/v1.0/myorg/admin/groups" => $$"""
                {"value": [{"id": "{{workspace}}", "name": "Finance", {{type}}"state": "Active",
                  "reports": [], "dashboards": [], "datasets": [], "dataflows": [], "workbooks": []}]}
                """,
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/modified" => $$"""[{"id": "{{workspace}}"}]""",
            "POST api.powerbi.com/v1.0/myorg/admin/workspaces/getInfo" => """{"id": "scan-1", "status": "NotStarted"}""",
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanStatus/scan-1" => """{"id": "scan-1", "status": "Succeeded"}""",
            "GET api.powerbi.com/v1.0/myorg/admin/workspaces/scanResult/scan-1" => $$"""{"workspaces": [{"id": "{{workspace}}", "name": "Finance"}]}""",
            $"GET {fabric}/admin/items" => $$"""
                {"itemEntities": [{"id": "it1", "type": "Notebook", "name": "Load", "workspaceId": "{{workspace}}"},
                  {"id": "lh1", "type": "Lakehouse", "name": "Sales lake"}, {"id": "se1", "type": "SQLEndpoint", "name": "Sales endpoint"}]}
                """,
            $"GET {fabric}/admin/workspaces" => $$"""{"workspaces": [{"id": "{{workspace}}", "name": "Finance", "type": "Workspace"}]}""",
            // The lineage: one dataflow writing to the lakehouse from a SQL database, and the lakehouse's tables.
            $"GET {fabric}/workspaces/{workspace}/dataflows" => """{"value": [{"id": "df1", "type": "Dataflow", "displayName": "Orders flow"}]}""",
            $"POST {fabric}/workspaces/{workspace}/dataflows/df1/getDefinition" => Definition(
                ("queryMetadata.json", """{"connections": [{"path": "sql1;sales", "kind": "SQL"}]}"""),
                ("mashup.pq", """shared Orders_DataDestination = Lakehouse.Contents(){[lakehouseId = "lh1"]}[Data];""")),
            $"GET {fabric}/workspaces/{workspace}/lakehouses/lh1/tables" => """{"data": [{"type": "Managed", "name": "orders", "format": "delta"}]}""",
            _ => """{"value": []}""",
        }));
        // Runs differ only in UseLineAge; the same Served handler and its request log are shared
        // across them.
        Task<Job> Run(bool lineage) => Ingest("core_microsoft_fabric", new { TenantId = "tenant-1", ClientId = "client-1", ClientSecret = "secret-1" },
            new { UseLineAge = lineage }, [("core_microsoft_fabric_scan_result", null), ("core_microsoft_fabric_api_items", null)], served);

        var job = await Run(false);

        Assert.Null(job.Error);
        // Without lineage only the scan, items, workspaces and workspace-0 results are written; no
        // dataflow is read.
        Assert.Equal(["core_microsoft_fabric_scan_result", "core_microsoft_fabric_api_items", "core_microsoft_fabric_api_workspaces", "workspace-0"], job.Types);
        Assert.Contains("Finance", job.Text("core_microsoft_fabric_scan_result"));
        Assert.Contains("Load", job.Text("core_microsoft_fabric_api_items"));

        // With lineage on, the untyped workspace's lakehouse and SQL endpoint are walked; only the lakehouse is fed.
        job = await Run(true);

        Assert.Null(job.Error);
        Assert.Equal(["core_microsoft_fabric_scan_result", "core_microsoft_fabric_api_items", "core_microsoft_fabric_api_workspaces", "workspace-0",
            "df1-Dataflow", "SQL:sql1;sales-PreProcessedItem"], job.Types);
        // The dataflow's mashup writes to lakehouse lh1, which appears as the target of its row.
        Assert.Contains("\"TargetId\":\"lh1\"", job.Text("df1-Dataflow").Replace(" ", ""));
        Assert.Contains("\"NodeId\":\"SQL:sql1;sales\"", job.Text("SQL:sql1;sales-PreProcessedItem").Replace(" ", ""));
        Assert.Contains("orders", job.Text("SQL:sql1;sales-PreProcessedItem"));
        // With lineage on, items are also asked for per workspace.
        Assert.Contains(served.Requests, r => r.StartsWith($"GET {fabric}/admin/items?workspaceId={workspace}"));

        // A workspace the listing types as shared, as the type filter asks for, is walked the same way.
        type = "\"type\": \"Workspace\", ";
        job = await Run(true);

        Assert.Null(job.Error);
        Assert.Contains("df1-Dataflow", job.Types);
    }

    [Fact]
    public async Task Milvus_writes_the_databases_and_collections_it_sees()
    {
        // Every request is a POST under v2/vectordb. The slice drops that prefix so the switch
        // sees the API path, and each answer is wrapped as code 0 with its data.
        var served = new Served((key, _) => "{\"code\": 0, \"data\": " + key[$"POST {Host}/v2/vectordb/".Length..] switch
        {
            "users/describe" => """["admin"]""",
            "databases/list" => """["default"]""",
            "collections/list" => """["docs"]""",
            "collections/describe" => """
                {"collectionName": "docs", "collectionID": 7, "fields": [{"name": "id", "type": "Int64", "primaryKey": true, "id": 100},
                    {"name": "vec", "type": "FloatVector", "params": [{"key": "dim", "value": "8"}], "id": 101}]}
                """,
            "collections/get_stats" or "partitions/get_stats" => """{"rowCount": 42}""",
            "partitions/list" => """["_default"]""",
            "indexes/list" => """["vec_idx"]""",
            "indexes/describe" => """[{"indexName": "vec_idx", "fieldName": "vec", "indexType": "HNSW", "metricType": "L2", "indexState": "Finished"}]""",
            _ => "{}",
        } + "}");

        var job = await Ingest("core_milvus", new { Url = $"http://{Host}:19530", Username = "scanner", Password = "secret" }, served: served);

        Assert.Null(job.Error);
        Assert.Equal(["core_milvus_database", "core_milvus_collection", "core_milvus_field", "core_milvus_partition", "core_milvus_index",
            "core_milvus_relation"], job.Types);
        Assert.Contains("default", job.Text("core_milvus_database"));
        Assert.Contains("docs", job.Text("core_milvus_collection"));
        // 42 is the rowCount from collections/get_stats.
        Assert.Contains("42", job.Text("core_milvus_collection"));
        Assert.Contains("HNSW", job.Text("core_milvus_index"));
        // Username and password are sent as a single bearer token joined by a colon.
        Assert.All(served.Requests, r => Assert.Contains(" Bearer scanner:secret ", r));
    }

    [Fact]
    public async Task QlikSenseEnterprise_writes_the_streams_and_data_connections_of_the_repository()
    {
        // No app: each app is read through an engine session over a websocket, which this test does not serve.
        var served = new Served((key, _) => key.Split('?')[0] switch
        {
            $"GET {Host}/qrs/stream/full" => """[{"id": "s1", "name": "Finance"}]""",
            $"GET {Host}/qrs/dataconnection/full" => """[{"id": "c1", "name": "Warehouse", "connectionstring": "Provider=PostgreSQL", "type": "OLEDB"}]""",
            _ => "[]",
        });

        // The connection has no token or password, only the user directory and user id.
        var job = await Ingest("core_qlik_sense_enterprise", new { Host, UserDirectory = "INTERNAL", UserId = "sa_repository" }, served: served);

        Assert.Null(job.Error);
        Assert.Contains("Finance", job.Text("core_qlik_sense_enterprise_stream"));
        Assert.Contains("Warehouse", job.Text("core_qlik_sense_enterprise_data_connection"));
        // Every logged request is a repository call under qrs.
        Assert.All(served.Requests, r => Assert.StartsWith($"GET {Host}/qrs/", r));
    }

    // ── JsonLiteQueryApiOperation ────────────────────────────────────────────

    private static string Statement(string id, string[] columns, int rows, string link) => JObject.FromObject(new
    {
        statement_id = id,
        status = new { state = "SUCCEEDED" },
        manifest = new
        {
            total_row_count = rows,
            total_chunk_count = 1,
            schema = new { columns = columns.Select(c => new { name = c, type_name = "STRING" }) }
        },
        result = new { external_links = new[] { new { chunk_index = 0, external_link = link } } }
    }).ToString();

    [Fact]
    public async Task DatabricksV2_runs_the_users_query_over_the_catalogs_left_by_the_exclude_list()
    {
        // Statement POSTs are told apart by body: the catalogs query gets s1 with two rows, and
        // any other statement gets s2 with one. Rows are then fetched from the external links,
        // answered on a second address that appears as the host in those keys.
        var served = new Served((key, body) => key switch
        {
            _ when key.StartsWith($"POST {Host}/api/2.0/sql/statements") && body.Contains("information_schema.catalogs") =>
                Statement("s1", ["catalog_name"], 2, "http://203.0.113.20/links/catalogs"),
            _ when key.StartsWith($"POST {Host}/api/2.0/sql/statements") => Statement("s2", ["table_name", "table_catalog"], 1, "http://203.0.113.20/links/tables"),
            "GET 203.0.113.20/links/catalogs" => """[["main"], ["scratch"]]""",
            "GET 203.0.113.20/links/tables" => """[["orders", "main"]]""",
            _ => null,
        });

        var job = await Ingest("core_databricks_v2",
            new { Hostname = $"http://{Host}", AuthMode = "pat", PersonalAccessToken = "dapi-test", WarehouseId = "wh1" },
            new { ProviderMode = "custom", CatalogsExcludeList = new[] { "scratch" } },
            [("dbx_tables", "SELECT table_name, table_catalog FROM system.information_schema.tables WHERE table_catalog IN (:catalogs)")], served);

        Assert.Null(job.Error);
        Assert.Equal("dbx_tables", job.Results.Single().MessageType);
        Assert.Contains("orders", job.Text("dbx_tables"));
        // The exclude list drops scratch from main and scratch, so the :catalogs placeholder
        // becomes 'main' in the one tables statement.
        Assert.Contains("IN ('main')", Assert.Single(served.Requests, r => r.Contains("information_schema.tables")));
    }

    /// <summary>
    /// Answers SASL PLAIN, then OpenSession, GetInfo, ExecuteStatement, GetResultSetMetadata, FetchResults
    /// (one row per page) and the closes; a statement's result comes from the test's table, none gives an
    /// empty result.
    /// </summary>
    private sealed class HiveServer2 : IDisposable
    {
        // A loopback address without a name: the client takes the host as given.
        private readonly TcpListener _listener = new(IPAddress.Parse("127.0.0.2"), 0);
        /// <summary>
        /// Maps a statement's text to its columns and rows; null makes an empty result.
        /// </summary>
        private readonly Func<string, (string[] Columns, string?[][] Rows)?> _answer;
        /// <summary>
        /// Open operations, keyed by the base64 of the operation GUID bytes, each holding its
        /// columns and the rows not yet fetched.
        /// </summary>
        private readonly Dictionary<string, (string[] Columns, Queue<string?[]> Rows)> _operations = [];
        /// <summary>
        /// Every executed statement, in arrival order; locked when written, since each connection
        /// runs on its own task.
        /// </summary>
        public List<string> Statements { get; } = [];
        /// <summary>
        /// The user from the SASL PLAIN message of the most recent connection.
        /// </summary>
        public string? SaslUser { get; private set; }
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public HiveServer2(Func<string, (string[], string?[][])?> answer)
        {
            _answer = answer;
            _listener.Start();
            // Accepts connections on a background task until the listener stops, serving each
            // connection on a task of its own.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var tcp = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(tcp));
                }
            });
        }

        public void Dispose() => _listener.Stop();

        private async Task Serve(TcpClient tcp)
        {
            using var _ = tcp;
            var stream = tcp.GetStream();
            // Each SASL message is a status byte followed by a big-endian length and the payload,
            // as ReadSasl reads it; the first message carries the mechanism.
            await ReadSasl(stream);                               // START PLAIN
            // A PLAIN payload is authorization id, user and password separated by NUL bytes, so
            // index 1 is the user.
            SaslUser = Encoding.UTF8.GetString(await ReadSasl(stream)).Split('\0')[1];
            // The same five-byte framing with a zero length and no payload ends the handshake.
            await stream.WriteAsync(new byte[] { 5, 0, 0, 0, 0 }); // COMPLETE
            // After SASL the connection speaks the Thrift binary protocol over framed transport.
            var protocol = new TBinaryProtocol(new TFramedTransport(new TStreamTransport(stream, stream, new TConfiguration())));
            var ct = CancellationToken.None;
            while (true)
            {
                TMessage message;
                // A read failure, such as the client closing the connection, ends this
                // connection's loop.
                try { message = await protocol.ReadMessageBeginAsync(ct); }
                catch (Exception) { return; }
                var ok = new TStatus { StatusCode = TStatusCode.SUCCESS_STATUS };
                TBase reply;
                switch (message.Name)
                {
                    case "OpenSession":
                        var open = await Args<TOpenSessionReq>(protocol);
                        // Only protocol V10 opens a session; any other version gets an error
                        // status with the message client_protocol.
                        reply = open.Client_protocol == TProtocolVersion.HIVE_CLI_SERVICE_PROTOCOL_V10
                            ? new TOpenSessionResp { Status = ok, SessionHandle = new TSessionHandle { SessionId = Handle() } }
                            : new TOpenSessionResp { Status = new TStatus { StatusCode = TStatusCode.ERROR_STATUS, ErrorMessage = "client_protocol" } };
                        break;
                    case "GetInfo":
                        var info = await Args<TGetInfoReq>(protocol);
                        // CLI_DBMS_NAME gets the DBMS name, and every other info type gets the
                        // version string.
                        reply = new TGetInfoResp { Status = ok, InfoValue = new TGetInfoValue { StringValue = info.InfoType == TGetInfoType.CLI_DBMS_NAME ? "Apache Hive" : "3.1.3" } };
                        break;
                    case "ExecuteStatement":
                        var exec = await Args<TExecuteStatementReq>(protocol);
                        lock (Statements) Statements.Add(exec.Statement);
                        // A statement the answer function does not know gets no columns and no
                        // rows.
                        var (columns, rows) = _answer(exec.Statement) ?? ([], []);
                        var handle = new TOperationHandle { OperationId = Handle(), OperationType = TOperationType.EXECUTE_STATEMENT, HasResultSet = true };
                        _operations[Convert.ToBase64String(handle.OperationId.Guid)] = (columns, new Queue<string?[]>(rows));
                        reply = new TExecuteStatementResp { Status = ok, OperationHandle = handle };
                        break;
                    case "GetResultSetMetadata":
                        var meta = await Args<TGetResultSetMetadataReq>(protocol);
                        reply = new TGetResultSetMetadataResp
                        {
                            Status = ok,
                            Schema = new TTableSchema { Columns = Operation(meta.OperationHandle).Columns.Select(c => new TColumnDesc { ColumnName = c }).ToList() }
                        };
                        break;
                    case "FetchResults":
                        var fetch = await Args<TFetchResultsReq>(protocol);
                        var op = Operation(fetch.OperationHandle);
                        // Each fetch returns at most one row, and HasMoreRows stays true while
                        // rows remain, so a three-row result takes three pages.
                        var page = op.Rows.Count > 0 ? [op.Rows.Dequeue()] : System.Array.Empty<string?[]>();
                        // Values holds "" for a null cell, and Nulls holds one bitmap byte with
                        // bit n set when row n is null. With one row per page the byte is 1 or 0:
                        // the row ["2", null] gives note the values [""] and the bitmap [1].
                        reply = new TFetchResultsResp
                        {
                            Status = ok,
                            HasMoreRows = op.Rows.Count > 0,
                            Results = new TRowSet
                            {
                                Columns = op.Columns.Select((_, i) => new TColumn
                                {
                                    StringVal = new TStringColumn
                                    {
                                        Values = page.Select(r => r[i] ?? "").ToList(),
                                        Nulls = [(byte)page.Select((r, n) => r[i] is null ? 1 << n : 0).Sum()]
                                    }
                                }).ToList()
                            }
                        };
                        break;
                    case "CloseOperation":
                        await Args<TCloseOperationReq>(protocol);
                        reply = new TCloseOperationResp { Status = ok };
                        break;
                    // Any other message name is read as CloseSession.
                    default:
                        await Args<TCloseSessionReq>(protocol);
                        reply = new TCloseSessionResp { Status = ok };
                        break;
                }

                // The reply is a Reply message with the request's name and sequence id. The
                // response struct goes in field 0, named success, inside a result struct.
                await protocol.WriteMessageBeginAsync(new TMessage(message.Name, TMessageType.Reply, message.SeqID), ct);
                await protocol.WriteStructBeginAsync(new TStruct("result"), ct);
                await protocol.WriteFieldBeginAsync(new TField("success", TType.Struct, 0), ct);
                await reply.WriteAsync(protocol, ct);
                await protocol.WriteFieldEndAsync(ct);
                await protocol.WriteFieldStopAsync(ct);
                await protocol.WriteStructEndAsync(ct);
                await protocol.WriteMessageEndAsync(ct);
                await protocol.Transport.FlushAsync(ct);
            }
        }

        /// <summary>
        /// Finds the columns and pending rows of the operation a request's handle names, by the
        /// same base64 key ExecuteStatement stored.
        /// </summary>
        private (string[] Columns, Queue<string?[]> Rows) Operation(TOperationHandle handle) =>
            _operations[Convert.ToBase64String(handle.OperationId.Guid)];

        /// <summary>
        /// Random GUID bytes serve as the handle's id and secret.
        /// </summary>
        private static THandleIdentifier Handle() => new() { Guid = Guid.NewGuid().ToByteArray(), Secret = Guid.NewGuid().ToByteArray() };

        /// <summary>
        /// Reads a call's argument struct, in which the request is field 1 and any other field is
        /// skipped, then consumes the message end.
        /// </summary>
        private static async Task<T> Args<T>(TProtocol protocol) where T : TBase, new()
        {
            var req = new T();
            await protocol.ReadStructBeginAsync(default);
            while (true)
            {
                var field = await protocol.ReadFieldBeginAsync(default);
                if (field.Type == TType.Stop) break;
                if (field.ID == 1) await req.ReadAsync(protocol, default);
                else await TProtocolUtil.SkipAsync(protocol, field.Type, default);
                await protocol.ReadFieldEndAsync(default);
            }
            await protocol.ReadStructEndAsync(default);
            await protocol.ReadMessageEndAsync(default);
            return req;
        }

        /// <summary>
        /// Reads one SASL message: the 5-byte header's last four bytes give the payload length.
        /// </summary>
        private static async Task<byte[]> ReadSasl(NetworkStream stream)
        {
            var header = new byte[5];
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
            await stream.ReadExactlyAsync(payload);
            return payload;
        }
    }

    private static readonly string[] DescribeColumns = ["col_name", "data_type", "comment"];

    /// <summary>
    /// Answers for the Hive job: two databases, two tables in sales, and a DESCRIBE FORMATTED
    /// layout of a header row, the column rows, a blank separator and the detailed table
    /// information. It also answers the user's query, whose row 2 has a null note.
    /// </summary>
    private static (string[], string?[][])? HiveCatalog(string sql) => sql switch
    {
        "SHOW DATABASES" => (["database_name"], [["sales"], ["tmp_scratch"]]),
        "SHOW TABLES IN `sales`" => (["tab_name"], [["orders"], ["bak_orders"]]),
        "DESCRIBE FORMATTED `sales`.`orders`" => (DescribeColumns,
        [
            ["# col_name", "data_type", "comment"],
            ["id", "int", null],
            ["amount", "decimal(10,2)", "order total"],
            ["", null, null],
            ["# Detailed Table Information", null, null],
            ["Database:", "sales", null],
            ["Owner:", "etl", null],
            ["Table Type:", "MANAGED_TABLE", null],
        ]),
        "SELECT id, note FROM sales.orders" => (["id", "note"], [["1", "first"], ["2", null], ["3", "third"]]),
        _ => null,
    };

    [Fact]
    public async Task ApacheHive_writes_the_tables_in_scope_and_the_rows_of_the_users_query_paged_with_nulls()
    {
        // Disposing the server stops its listener at the end of the test.
        using var server = new HiveServer2(HiveCatalog);

        var job = await Ingest("core_apache_hive", new { Host = "127.0.0.2", server.Port, Username = "scanner", Password = "pw" },
            new { DatabaseExcludeRegexp = "^tmp_", TableExcludeRegexp = "^bak_" },
            [("core_apache_hive_table", null), ("core_apache_hive_table_column", null), ("hive_orders", "SELECT id, note FROM sales.orders")]);

        Assert.Null(job.Error);
        Assert.Equal("scanner", server.SaslUser);
        Assert.Equal(["core_apache_hive_table", "core_apache_hive_table_column", "hive_orders"], job.Types);
        Assert.Contains("orders", job.Text("core_apache_hive_table"));
        Assert.DoesNotContain("bak_orders", job.Text("core_apache_hive_table"));
        Assert.Contains("order total", job.Text("core_apache_hive_table_column"));
        // Excluded names never reach a statement, so neither is listed nor described.
        Assert.DoesNotContain(server.Statements, s => s.Contains("tmp_scratch") || s.Contains("bak_orders"));
        // The three rows fetched one page each come back in order, with row 2's null kept as the
        // Nulls bitmap marked it.
        Assert.Equal("""[["1","first"],["2",null],["3","third"]]""", JArray.Parse(job.Text("hive_orders")).ToString(Newtonsoft.Json.Formatting.None));
    }
}
