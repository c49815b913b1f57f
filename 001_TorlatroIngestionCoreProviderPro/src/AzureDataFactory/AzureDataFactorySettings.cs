/*
 * Settings that list Azure Data Factory factories by name, each with options that hold a run
 * history window in days.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;

public sealed class AzureDataFactorySettings : ISetting<AzureDataFactorySettings>
{
    /// <summary>
    /// Empty unless a value is supplied.
    /// </summary>
    [JsonConverter(typeof(EmptyStringToArrayConverter<AzureDataFactorySetting>))]
    public IReadOnlyCollection<AzureDataFactorySetting> Factories { get; init; } = [];

    /// <summary>
    /// One shared instance, created once, with an empty Factories list.
    /// </summary>
    public static AzureDataFactorySettings Default { get; } = new();
}

public sealed class AzureDataFactorySetting
{
    /// <summary>
    /// Marked required, so every object initializer must set it.
    /// </summary>
    public required string Factory { get; init; }
    /// <summary>
    /// When Options is omitted, RunsHistoryInDays falls back to 2.
    /// </summary>
    public AzureDataFactoryOptions Options { get; init; } = new();
}

public sealed class AzureDataFactoryOptions
{
    public const int DefaultHistoryInDays = 2;

    public int RunsHistoryInDays { get; init; } = DefaultHistoryInDays;
}
