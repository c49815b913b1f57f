using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers;

/// <summary>
/// Represents a set of options and settings used to configure provider behavior.
/// </summary>
/// <remarks>The options and settings properties are initialized to empty dictionaries by default; the default
/// mappings are not set unless supplied. Use this type to supply or retrieve custom configuration values for providers
/// that require runtime adjustments.</remarks>
public sealed class ProviderOptions(IIngestionLogger ingestionLogger)
{
    /// <summary>
    /// Gets the collection of user defined options for the current provider. Used for generating UI.
    /// </summary>
    public IReadOnlyDictionary<string, object> OptionsProperties { get; init; } = new Dictionary<string, object>();

    /// <summary>
    /// Gets the collection of settings properties used to configure application or component behavior.
    /// </summary>
    public IReadOnlyDictionary<string, object> SettingsProperties { get; init; } = new Dictionary<string, object>();

    /// <summary>
    /// Gets the mapping of default provider options.
    /// </summary>
    public IReadOnlyDictionary<string, object>? DefaultOptionsProperties { get; init; }

    /// <summary>
    /// Gets the mapping of default provider settings.
    /// </summary>
    public IReadOnlyDictionary<string, object>? DefaultSettingsProperties { get; init; }

    /// <summary>
    /// Gets the ingestion logger instance that handles logging for the data ingestion process.
    /// </summary>
    public IIngestionLogger IngestionLogger { get; init; } = ingestionLogger;
}
