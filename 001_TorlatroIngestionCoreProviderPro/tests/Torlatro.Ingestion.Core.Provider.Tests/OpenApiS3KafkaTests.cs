/*
 * Tests for OpenAPI document processing, the OpenAPI provider's fetch, S3 listing and the Kafka
 * configuration and admin helpers. Each test writes into a temporary folder that belongs to its
 * instance, which xUnit creates anew for each test and disposes afterwards. Network and admin
 * calls never leave the process: Handler answers HTTP requests from a function,
 * HandlerClientFactory and S3HttpClientFactory hand it to the OpenAPI provider and the AWS SDK,
 * and AdminStub answers IAdminClient calls. Results are checked by parsing each output file as a
 * JSON array of positional rows, keyed by its message type.
 */
using System.Net;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;
using Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;
using Torlatro.Ingestion.Core.Provider.Providers.OpenApi;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Tests;

public sealed class OpenApiS3KafkaTests : IDisposable
{
    /// <summary>
    /// A fresh uniquely named subdirectory of the system temp folder, so tests running in parallel
    /// never share output files.
    /// </summary>
    private readonly string _workingFolder = Directory.CreateTempSubdirectory("openapi-s3-kafka").FullName;

    /// <summary>
    /// Recursive, because the processors create subfolders and files inside the working folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_workingFolder, true);

    /// <summary>
    /// Pet and Owner reference each other, the id parameter sits at path level rather than on the
    /// operation, one security scheme is an API key in a header and the other a bearer scheme with
    /// no location, and the operation is tagged and deprecated; the provider test's assertions
    /// trace back to each of these.
    /// </summary>
    private const string PetStoreYaml = """
        openapi: 3.0.3
        info:
          title: Pet Store
          version: 1.2.0
          license: { name: MIT }
        tags:
          - name: pets
            description: Everything about pets
        components:
          securitySchemes:
            apiKey: { type: apiKey, in: header, name: X-Key }
            bearer: { type: http, scheme: bearer, bearerFormat: JWT }
          schemas:
            Pet:
              type: object
              properties:
                owner: { $ref: '#/components/schemas/Owner' }
            Owner:
              type: object
              properties:
                pets: { type: array, items: { $ref: '#/components/schemas/Pet' } }
        paths:
          /pets/{id}:
            parameters:
              - { name: id, in: path, required: true, schema: { type: integer, format: int64 } }
            get:
              tags: [pets]
              operationId: getPet
              deprecated: true
              responses:
                '200':
                  description: The pet
                  content:
                    application/json:
                      schema: { $ref: '#/components/schemas/Pet' }
                '404': { description: Not found }
        """;

    [Fact]
    public async Task Swagger2JsonBodyParameterBecomesRequestBodyContentUsingItsSchema()
    {
        // A Swagger 2.0 document whose only parameter is a body parameter, with its media type
        // coming from the document-level consumes list rather than the operation.
        const string swagger = """
            {
              "swagger": "2.0",
              "info": { "title": "Orders", "version": "1" },
              "consumes": ["application/json"],
              "securityDefinitions": { "basic": { "type": "basic" } },
              "definitions": { "Order": { "type": "object", "properties": { "id": { "type": "string" } } } },
              "paths": {
                "/orders": {
                  "post": {
                    "parameters": [ { "name": "order", "in": "body", "required": true, "schema": { "$ref": "#/definitions/Order" } } ],
                    "responses": { "201": { "description": "Created" } }
                  }
                }
              }
            }
            """;

        // Process takes the raw document text and returns one file per message type, each with its
        // MessageType and FilePath.
        var files = await new OpenApiProcessor(NullLogger<OpenApiProcessor>.Instance, _workingFolder, new EmptyIngestionLogger())
            .Process(swagger);

        var rows = files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));
        var method = rows["core_openapi_method"].Single();
        // The first three columns are the method id, built from the lowercase verb and path, the
        // parent id, here the information row because the operation has no tags, and a display
        // name.
        Assert.Equal(["m:post:/orders", "i:orders", "POST /orders"], method.Take(3).Select(v => (string)v!));
        // No parameter row is expected: the body parameter is turned into a request body instead.
        Assert.Empty(rows["core_openapi_parameter"]);
        var body = rows["core_openapi_request_body"].Single();
        // Column 4 carries the body parameter's required flag over to the request body.
        Assert.True((bool)body[4]!);
        var content = rows["core_openapi_body_content"].Single();
        Assert.Equal(["application/json", "Order"], new[] { content[3], content[4] }.Select(v => (string)v!));
        // The used_in row links the referenced schema id to the id of the body content row in
        // column 0.
        Assert.Equal([["s:order", (string)content[0]!]],
            rows["core_openapi_used_in"].Select(r => r.Select(v => (string)v!).ToArray()));
        // Column 2 holds the Swagger 2.0 security definition type.
        Assert.Equal("basic", rows["core_openapi_security_schema"][0][2]);
    }

    [Fact]
    public async Task SchemaNestedPastTheDepthLimitLosesOnlyItsOwnRelationsWithAWarning()
    {
        // A schema whose innermost inline object lies the given levels below it, holding a $ref.
        static string Nested(int levels)
        {
            // The innermost value is a reference to Leaf; the loop runs levels + 1 times, each
            // pass wrapping it in one more object property, so Nested(2) gives three nested
            // objects around the $ref.
            var schema = "{ \"$ref\": \"#/components/schemas/Leaf\" }";
            for (var i = 0; i <= levels; i++)
                schema = $"{{ \"type\": \"object\", \"properties\": {{ \"p\": {schema} }} }}";
            return schema;
        }

        // AtLimit nests exactly to OpenApiProcessor.MaxSchemaDepth and TooDeep one level more, so
        // only TooDeep's $ref lies past the limit.
        var document = $$"""
            {
              "openapi": "3.0.0",
              "info": { "title": "Deep", "version": "1" },
              "paths": {},
              "components": { "schemas": {
                "Leaf": { "type": "string" },
                "AtLimit": {{Nested(OpenApiProcessor.MaxSchemaDepth)}},
                "TooDeep": {{Nested(OpenApiProcessor.MaxSchemaDepth + 1)}}
              } }
            }
            """;
        // Records every log call so the single warning can be inspected.
        var ingestionLogger = new RecordingIngestionLogger();

        var files = await new OpenApiProcessor(NullLogger<OpenApiProcessor>.Instance, _workingFolder, ingestionLogger)
            .Process(document);

        var rows = files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));
        // All three schemas still get rows; only the relation out of TooDeep is dropped.
        Assert.Equal(3, rows["core_openapi_schema"].Count);
        // Only AtLimit's reference to Leaf survives as a relation.
        Assert.Equal([["s:atlimit", "s:leaf"]],
            rows["core_openapi_is_referencing"].Select(r => r.Select(v => (string)v!).ToArray()));
        // Exactly one log entry is expected, and it must be a warning that names the schema that
        // lost its relation.
        var (severity, log) = Assert.Single(ingestionLogger.Logs);
        Assert.Equal(SeverityEnum.Warning, severity);
        Assert.Contains("s:toodeep", log.Message);
    }

    [Fact]
    public async Task OpenApiProviderTestsByGetWhenHeadIsRefusedAndProcessesTheServedDocument()
    {
        const string url = "http://203.0.113.10/spec/openapi.yaml";
        var requests = new List<string>();
        // HEAD is refused with 405 while every other method is served the YAML, which forces the
        // connection test onto its GET fallback.
        var factory = new HandlerClientFactory(request =>
        {
            requests.Add($"{request.Method} {request.RequestUri}");
            return request.Method == HttpMethod.Head
                ? new HttpResponseMessage(HttpStatusCode.MethodNotAllowed)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(PetStoreYaml) };
        });
        var provider = new OpenApiProvider(NullLoggerFactory.Instance, new OpenApiConnectionOptions { Url = url },
            OpenApiProviderSettings.Default, factory, new EmptyIngestionLogger());

        await provider.TestConnection(CancellationToken.None);
        var files = await provider.FetchDataFromApis(_workingFolder);

        // The order expected: the refused HEAD, the GET fallback of TestConnection, then the GET
        // made by FetchDataFromApis.
        Assert.Equal([$"HEAD {url}", $"GET {url}", $"GET {url}"], requests);
        // Output files go into an "out" subfolder of the working folder, each named after its
        // message type.
        Assert.Equal(Path.Combine(_workingFolder, "out", "core_openapi_schema.json"), files.Single(f => f.MessageType == "core_openapi_schema").FilePath);
        Assert.Equal(12, files.Count);
        var rows = files.ToDictionary(f => f.MessageType, f => JArray.Parse(File.ReadAllText(f.FilePath)));
        // The information id is the lowercase title with an "i:" prefix; column 7 holds the
        // license name.
        Assert.Equal("i:pet store", rows["core_openapi_information"][0][0]);
        Assert.Equal("MIT", rows["core_openapi_information"][0][7]);
        Assert.Equal(["s:pet", "s:owner"], rows["core_openapi_schema"].Select(r => (string)r[0]!));
        // Column 5 is the scheme's location: "header" for the API key, null for the bearer scheme,
        // which has none.
        Assert.Equal([["sec:apikey", "header"], ["sec:bearer", null]],
            rows["core_openapi_security_schema"].Select(r => new[] { (string?)r[0], (string?)r[5] }));

        var method = rows["core_openapi_method"].Single();
        // Unlike the untagged Swagger case, column 1 is the tag id here; columns 2 to 4 are the
        // operationId, the path and the verb.
        Assert.Equal(["m:get:/pets/{id}", "t:pets", "getPet", "/pets/{id}", "get"], method.Take(5).Select(v => (string)v!));
        // Column 7 holds the deprecated flag.
        Assert.True((bool)method[7]!);
        // The path-level parameter is taken into the operation.
        var parameter = rows["core_openapi_parameter"].Single();
        // Columns 4, 7 and 8 are the location, the schema type and the format.
        Assert.Equal(["path", "integer", "int64"], new[] { parameter[4], parameter[7], parameter[8] }.Select(v => (string)v!));
        // One row per status code, in document order.
        Assert.Equal(["200", "404"], rows["core_openapi_response"].Select(r => (string)r[2]!));
        var content = rows["core_openapi_response_content"].Single();
        Assert.Equal("Pet", content[4]);

        // The Pet/Owner cycle yields one relation in each direction, counting the reference
        // reached through the array's items, and is not followed any further.
        Assert.Equal([["s:pet", "s:owner"], ["s:owner", "s:pet"]],
            rows["core_openapi_is_referencing"].Select(r => r.Select(v => (string)v!).ToArray()));
        // Pet is recorded as used by the 200 response's content row.
        Assert.Equal([["s:pet", (string)content[0]!]],
            rows["core_openapi_used_in"].Select(r => r.Select(v => (string)v!).ToArray()));
    }

    [Fact]
    public async Task S3ListsBucketsOfTheConfiguredRegionsWithFoldersFilesAndHeadMetadata()
    {
        // XML namespace of the S3 REST API responses.
        const string ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        // Routes each request by method, path and query to canned S3 XML, so the SDK parses real
        // response shapes.
        var handler = new Handler(request =>
        {
            // With path-style addressing the bucket name comes first in the path; trimming the
            // slash makes the bucket listing at the root match "".
            var path = request.RequestUri!.AbsolutePath.TrimEnd('/');
            var query = request.RequestUri.Query;
            string? xml = (request.Method.Method, path, query) switch
            {
                ("GET", "", _) => $"<ListAllMyBucketsResult xmlns=\"{ns}\"><Owner><ID>o</ID></Owner><Buckets>" +
                                   "<Bucket><Name>east</Name><CreationDate>2024-01-02T03:04:05.000Z</CreationDate></Bucket>" +
                                   "<Bucket><Name>west</Name><CreationDate>2024-01-02T03:04:05.000Z</CreationDate></Bucket>" +
                                   "<Bucket><Name>north</Name><CreationDate>2024-01-02T03:04:05.000Z</CreationDate></Bucket>" +
                                   "</Buckets></ListAllMyBucketsResult>",
                // us-east-1 answers an empty location constraint.
                ("GET", "/east" or "/north", "?location") => $"<LocationConstraint xmlns=\"{ns}\"/>",
                ("GET", "/west", "?location") => $"<LocationConstraint xmlns=\"{ns}\">eu-west-1</LocationConstraint>",
                ("GET", "/east", "?versioning") => $"<VersioningConfiguration xmlns=\"{ns}\"><Status>Enabled</Status></VersioningConfiguration>",
                ("GET", "/east", _) when query.Contains("list-type=2") =>
                    $"<ListBucketResult xmlns=\"{ns}\"><Name>east</Name><KeyCount>2</KeyCount><IsTruncated>false</IsTruncated>" +
                    "<Contents><Key>docs/</Key><Size>0</Size><ETag>\"e1\"</ETag><StorageClass>STANDARD</StorageClass><LastModified>2024-01-02T03:04:05.000Z</LastModified></Contents>" +
                    "<Contents><Key>docs/a.csv</Key><Size>12</Size><ETag>\"e2\"</ETag><StorageClass>STANDARD</StorageClass><LastModified>2024-01-02T03:04:05.000Z</LastModified></Contents>" +
                    "</ListBucketResult>",
                // A folder of the same name in another bucket of the region.
                ("GET", "/north", _) when query.Contains("list-type=2") =>
                    $"<ListBucketResult xmlns=\"{ns}\"><Name>north</Name><KeyCount>1</KeyCount><IsTruncated>false</IsTruncated>" +
                    "<Contents><Key>docs/</Key><Size>0</Size><ETag>\"e3\"</ETag><StorageClass>STANDARD</StorageClass><LastModified>2024-01-02T03:04:05.000Z</LastModified></Contents>" +
                    "</ListBucketResult>",
                _ => null
            };
            // HEAD on the one real file supplies its content type and a user metadata header.
            if (request.Method == HttpMethod.Head && path == "/east/docs/a.csv")
            {
                var head = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([]) };
                head.Content.Headers.ContentType = new("text/csv");
                head.Headers.Add("x-amz-meta-owner", "finance");
                return head;
            }
            // Any unmatched request, such as a versioning lookup for north, gets a 404 with S3
            // error XML; the test only passes if the processor tolerates those errors.
            return xml is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent("<Error><Code>NoSuchConfiguration</Code><Message>none</Message></Error>", Encoding.UTF8, "application/xml")
                }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(xml, Encoding.UTF8, "application/xml") };
        });
        // ForcePathStyle keeps bucket names in the path the handler routes on, and MaxErrorRetry 0
        // stops the SDK from retrying the expected 404s.
        var client = new AmazonS3Client(new BasicAWSCredentials("AKIDTEST", "secret"), new AmazonS3Config
        {
            ServiceURL = "http://203.0.113.10",
            ForcePathStyle = true,
            AuthenticationRegion = "us-east-1",
            MaxErrorRetry = 0,
            HttpClientFactory = new S3HttpClientFactory(handler)
        });
        // Only us-east-1 is configured, so the west bucket, located in eu-west-1, must be left
        // out.
        var options = new AmazonS3ConnectionOptions
        {
            ConnectionName = "prod", AwsAccountId = "123456789012", AwsRegions = ["us-east-1"]
        };

        // One S3 client is supplied per configured region.
        var files = await new AmazonS3Processor(NullLogger<AmazonS3Processor>.Instance, _workingFolder, options,
            new() { ["us-east-1"] = client }).Process();

        // This processor returns tuples named key and path rather than MessageType and FilePath.
        var rows = files.ToDictionary(f => f.key, f => JArray.Parse(File.ReadAllText(f.path)));
        var bucket = rows["core_amazon_s3_bucket"][0];
        // The bucket id joins the name and the region; column 1 is the parent account id.
        Assert.Equal(["bucket:east:us-east-1", "account:123456789012"], bucket.Take(2).Select(v => (string)v!));
        // The versioning status is stored as JSON text inside one column.
        Assert.Contains("\"versioning_status\":\"Enabled\"", bucket.Select(v => v.ToString()).Single(v => v.Contains("versioning")));
        // Both buckets have a "docs/" key, and the bucket name in the id keeps the two folders
        // apart.
        Assert.Equal(["folder:east:docs/", "folder:north:docs/"], rows["core_amazon_s3_folder_object"].Select(f => (string)f[0]!));
        var file = rows["core_amazon_s3_file_object"].Single();
        // The file hangs under the folder marker of its own bucket; HEAD gives content type and user metadata.
        Assert.Equal(["file:east:docs/a.csv", "folder:east:docs/", "a.csv"], file.Take(3).Select(v => (string)v!));
        // Column 11 is the content type taken from HEAD.
        Assert.Equal("text/csv", file[11]);
        // Column 14 is the user metadata as a JSON object.
        Assert.Equal("{\"x-amz-meta-owner\":\"finance\"}", file[14]);
    }

    [Fact]
    public void KafkaConfigTakesPemTextOrPathAndUnknownProtocolsFallBackToPlaintext()
    {
        // The protocol is given padded and in lower case, and the username empty; the CA is given
        // as PEM text and the client certificate as a path, to check that each lands in the right
        // setting.
        var config = KafkaProcessor.BuildConfig(new KafkaConnectionOptions
        {
            BootstrapServers = "127.0.0.1:9092",
            SecurityProtocol = " sasl_ssl ",
            SaslMechanism = "scram-sha-512",
            SaslUsername = "",
            SslCaCertificate = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----",
            SslClientCertificate = "/etc/kafka/client.pem",
            SslVerifyCertificate = false
        });

        // The padded lower-case protocol still parses.
        Assert.Equal(SecurityProtocol.SaslSsl, config.SecurityProtocol);
        Assert.Equal(SaslMechanism.ScramSha512, config.SaslMechanism);
        // An empty username is not passed on.
        Assert.Null(config.SaslUsername);
        Assert.StartsWith("-----BEGIN", config.SslCaPem);
        // PEM text goes to SslCaPem, so no CA location is set.
        Assert.Null(config.SslCaLocation);
        Assert.Equal("/etc/kafka/client.pem", config.SslCertificateLocation);
        Assert.False(config.EnableSslCertificateVerification);
        // A name that is not a known protocol falls back to Plaintext rather than failing.
        Assert.Equal(SecurityProtocol.Plaintext, KafkaProcessor.ParseSecurityProtocol("SASL_SCRAM"));
    }

    [Fact]
    public async Task KafkaGroupDescriptionsKeepPartialResultsOfAFailedCallApartFromTheFailedGroups()
    {
        // The describe call fails with an exception whose report still holds per-group results,
        // one with no error and one with an authorization failure; any other admin call throws.
        var admin = AdminStub.Create((method, _) => method == nameof(IAdminClient.DescribeConsumerGroupsAsync)
            ? Task.FromException<DescribeConsumerGroupsResult>(new DescribeConsumerGroupsException(new DescribeConsumerGroupsReport
            {
                ConsumerGroupDescriptions =
                [
                    new ConsumerGroupDescription { GroupId = "billing", Error = new Error(ErrorCode.NoError) },
                    new ConsumerGroupDescription { GroupId = "audit", Error = new Error(ErrorCode.GroupAuthorizationFailed) }
                ]
            }))
            : throw new NotSupportedException(method));

        // Returns the described groups and the failed groups separately.
        var (described, failed) = await KafkaProcessor.DescribeConsumerGroups(admin, ["billing", "audit"]);

        // The group with NoError counts as described even though the call as a whole threw.
        Assert.Equal("billing", Assert.Single(described).GroupId);
        Assert.Equal("audit", Assert.Single(failed).GroupId);
    }

    [Fact]
    public void KafkaFailureListStopsAtTheLimitAndCountsTheRest()
    {
        // Three more failures than the limit, so the last three must be summarised rather than
        // listed.
        var failures = Enumerable.Range(1, KafkaProcessor.MaxListedFailures + 3).Select(i => ($"g{i}", ErrorCode.GroupAuthorizationFailed));

        var text = KafkaProcessor.FormatFailures(failures);

        Assert.StartsWith("g1 (GroupAuthorizationFailed), g2", text);
        // With a limit L, entries g1 to gL are listed as "name (ErrorCode)" joined by commas, and
        // the remaining 3 are reported as "and 3 more".
        Assert.EndsWith($"g{KafkaProcessor.MaxListedFailures} (GroupAuthorizationFailed) and 3 more", text);
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously from the test's function.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    private sealed class HandlerClientFactory(Func<HttpRequestMessage, HttpResponseMessage> answer) : IHttpClientFactory
    {
        /// <summary>
        /// The client name is ignored, and each client gets its own Handler around the same
        /// function.
        /// </summary>
        public HttpClient CreateClient(string name) => new(new Handler(answer));
    }

    private sealed class S3HttpClientFactory(HttpMessageHandler handler) : HttpClientFactory
    {
        /// <summary>
        /// disposeHandler is false, so the shared handler keeps working after the SDK disposes a
        /// client.
        /// </summary>
        public override HttpClient CreateHttpClient(IClientConfig clientConfig) => new(handler, false);
    }

    private sealed class RecordingIngestionLogger : IIngestionLogger
    {
        /// <summary>
        /// Entries are kept in call order.
        /// </summary>
        public List<(SeverityEnum, IngestionLog)> Logs { get; } = [];

        public Task Log(SeverityEnum severity, IngestionLog log)
        {
            Logs.Add((severity, log));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// An admin client whose calls are answered by a function of the method name and arguments.
    /// </summary>
    public class AdminStub : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Set by Create right after the proxy is built; null before that.
        /// </summary>
        private Func<string, object?[]?, object?> _answer = null!;

        public static IAdminClient Create(Func<string, object?[]?, object?> answer)
        {
            // DispatchProxy generates a type that implements IAdminClient and derives from
            // AdminStub; casting through object reaches that instance's field.
            var proxy = Create<IAdminClient, AdminStub>();
            ((AdminStub)(object)proxy)._answer = answer;
            return proxy;
        }

        /// <summary>
        /// Every interface call is routed here and answered by the function, keyed by the method's
        /// name.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? targetMethod, object?[]? args) =>
            _answer(targetMethod!.Name, args);
    }
}
