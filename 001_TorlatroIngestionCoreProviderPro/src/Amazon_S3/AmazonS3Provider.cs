/*
 * Collects S3 metadata into files under workingFolder/out and checks access, using one S3 client
 * per configured region. FetchDataFromApis and TestConnection both call SetConnection first; it
 * validates the credentials the chosen auth method needs and fills the region-keyed _clients
 * dictionary, which is then passed to the processor. Key auth builds clients from the configured
 * access key pair, optionally against a custom service URL. Role auth takes base keys from
 * environment configuration, assumes the configured role through STS once per region, and builds
 * clients from the temporary credentials.
 */
using Amazon;
using Amazon.S3;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Services.Configuration;
using Torlatro.Ingestion.Shared.Environment;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;

public class AmazonS3Provider(
    ILoggerFactory loggerFactory,
    AmazonS3ConnectionOptions connectionOptions,
    AmazonS3Settings settings,
    IEnvConfigurationProvider envConfigurationProvider)
    : IJsonLiteProvider
{
    public const string Key = "core_amazon_s3";
    public const string Version = "1.0.0";

    public int BatchSize => 0;

    /// <summary>
    /// Filled by SetConnection keyed by region name; a repeated call replaces each region's client
    /// instead of adding a second one.
    /// </summary>
    private readonly Dictionary<string, IAmazonS3> _clients = new();

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outPath = Path.Combine(workingFolder, "out");
        // Succeeds without change when the folder already exists.
        Directory.CreateDirectory(outPath);

        var logger = loggerFactory.CreateLogger<AmazonS3Processor>();

        await SetConnection();

        var fileProcessor = new AmazonS3Processor(
            logger,
            outPath,
            connectionOptions,
            _clients
        );

        return await fileProcessor.Process();
    }

    public async Task TestConnection(CancellationToken ct)
    {
        await SetConnection();

        // Stops at the first failing region. The exception thrown for a non-OK status is caught
        // and wrapped by the catch below, so callers always get the region message with an inner
        // exception. With no regions configured, the loop does nothing and the test passes.
        foreach (var (region, client) in _clients)
        {
            try
            {
                var response = await client.ListBucketsAsync(ct);
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new InvalidOperationException(
                        $"S3 connection test failed for region '{region}'. Status code: {response.HttpStatusCode}");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"S3 connection test failed for region '{region}'. See inner exception for details.", ex);
            }
        }
    }

    private async Task SetConnection()
    {
        CheckMandatoryProps();

        foreach (var region in connectionOptions.AwsRegions)
        {
            _clients[region] = await CreateS3ClientAsync(region);
        }
    }

    /// <summary>
    /// Auth methods are compared by name. A method other than Keys or Role passes this check and
    /// fails later in CreateS3ClientAsync, but only if at least one region is configured.
    /// </summary>
    private void CheckMandatoryProps()
    {
        if (connectionOptions.AuthMethod == AmazonAuthenticationType.Keys.Name &&
            (string.IsNullOrEmpty(connectionOptions.AccessKeyId) || string.IsNullOrEmpty(connectionOptions.SecretAccessKey)))
        {
            throw new ArgumentException(
                $"Invalid AccessKeyId or SecretAccessKey provided for authentification with " +
                $"{connectionOptions.AuthMethod} method.");
        }

        if (connectionOptions.AuthMethod == AmazonAuthenticationType.Role.Name && string.IsNullOrEmpty(connectionOptions.RoleArn))
        {
            throw new ArgumentException(
                $"Invalid RoleArn provided for authentification with " +
                $"{connectionOptions.AuthMethod} method.");
        }
    }

    private async Task<IAmazonS3> CreateS3ClientAsync(string region)
    {
        if (connectionOptions.AuthMethod == AmazonAuthenticationType.Keys.Name)
        {
            // A custom service URL uses path-style addressing (bucket name in the path, not the
            // host) and signs requests for the given region.
            if (!string.IsNullOrEmpty(connectionOptions.ServiceUrl))
            {
                var s3Config = new AmazonS3Config
                {
                    ServiceURL = connectionOptions.ServiceUrl,
                    ForcePathStyle = true,
                    AuthenticationRegion = region
                };
                return new AmazonS3Client(connectionOptions.AccessKeyId, connectionOptions.SecretAccessKey, s3Config);
            }
            return new AmazonS3Client(
                connectionOptions.AccessKeyId,
                connectionOptions.SecretAccessKey,
                RegionEndpoint.GetBySystemName(region));
        }

        if (connectionOptions.AuthMethod == AmazonAuthenticationType.Role.Name)
        {
            // Role auth does not use the key fields from the connection options; the base
            // credentials come from environment configuration.
            var amazonCfg = envConfigurationProvider.Get<AmazonS3Configuration>();
            var accessKeyId = amazonCfg.AccessKeyId;
            var accessKeySecret = amazonCfg.AccessSecret;

            if (string.IsNullOrEmpty(accessKeyId) || string.IsNullOrEmpty(accessKeySecret))
            {
                throw new Exception("There is no ENV configuration for Amazon S3 role auth set on ingestion.");
            }

            // One STS client per region, disposed once the role has been assumed; each region
            // therefore runs its own AssumeRole call.
            using var stsClient = new AmazonSecurityTokenServiceClient(
                accessKeyId,
                accessKeySecret,
                RegionEndpoint.GetBySystemName(region));

            var request = new AssumeRoleRequest
            {
                RoleArn = connectionOptions.RoleArn,
                RoleSessionName = $"torlatro-s3-provider-session-{Guid.NewGuid()}"
            };

            if (!string.IsNullOrEmpty(connectionOptions.ExternalId))
            {
                request.ExternalId = connectionOptions.ExternalId;
            }

            var response = await stsClient.AssumeRoleAsync(request);

            return new AmazonS3Client(
                response.Credentials.AccessKeyId,
                response.Credentials.SecretAccessKey,
                response.Credentials.SessionToken,
                RegionEndpoint.GetBySystemName(region));
        }

        throw new InvalidOperationException("Unsupported authentication method.");
    }
}
