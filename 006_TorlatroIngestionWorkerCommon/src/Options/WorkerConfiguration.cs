/*
 * Binds and checks worker settings and exposes them to ingestion code as an
 * IOperationConfigurationProvider. The validator requires non-blank WorkingFolder and Ident and
 * reports both failures together. The provider either reads the bound options or takes explicit
 * values.
 */
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Worker.Common.Options;


public sealed class WorkerConfiguration
{
    public string Ident { get; init; }
    public string WorkingFolder { get; init; }
    public string Compression { get; init; }
}

public sealed class WorkerConfigurationValidator : IValidateOptions<WorkerConfiguration>
{
    public ValidateOptionsResult Validate(string name, WorkerConfiguration options)
    {
        // The list is created only on the first failure, so a valid configuration allocates
        // nothing.
        List<string> failures = null;
        if (string.IsNullOrWhiteSpace(options.WorkingFolder))
        {
            failures ??= new List<string>();
            failures.Add("Option 'Worker.WorkingFolder' must not be null or empty.");
        }
        if (string.IsNullOrWhiteSpace(options.Ident))
        {
            failures ??= new List<string>();
            failures.Add("Option 'Worker.Ident' must not be null or empty.");
        }
        // With no failures the list is null, the comparison is false and Success is returned.
        return failures?.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }
}


public sealed class WorkerConfigurationProvider : IOperationConfigurationProvider
{
    public WorkerConfigurationProvider(IOptions<WorkerConfiguration> configuration)
    {
        WorkingFolder = configuration.Value.WorkingFolder;
        // A blank Compression defaults to Zip; otherwise the key is resolved through
        // CompressionType.FromKey. ExtractOnly is left false on this path.
        CompressionType = string.IsNullOrWhiteSpace(configuration.Value.Compression)
            ? CompressionType.Zip
            : CompressionType.FromKey(configuration.Value.Compression);
    }
    /// <summary>
    /// Builds the provider without options binding, and is the only constructor that sets
    /// ExtractOnly.
    /// </summary>
    public WorkerConfigurationProvider(string workingFolder, bool extractOnly, CompressionType compressionType)
    {
        WorkingFolder = workingFolder;
        ExtractOnly = extractOnly;
        CompressionType = compressionType;
    }
    
    public string WorkingFolder { get; }
    public bool ExtractOnly { get; }
    public CompressionType CompressionType { get; }
}
