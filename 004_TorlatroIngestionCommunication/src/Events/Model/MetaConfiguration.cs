/*
 * Settable data classes describing message types, data source types, their versions and the links
 * between those versions. Link entries refer to versions through small key objects that hold a
 * type name and a version string, not through object references. Each collection starts empty, so
 * a configuration with nothing assigned enumerates to nothing. IngestionEventPublisher sends a
 * whole instance to a worker stream.
 */
namespace Torlatro.Ingestion.Communication.Events.Model;

public sealed class MetaConfiguration
{
    public IReadOnlyCollection<string> BaseTypes { get; set; } = [];

    public IReadOnlyCollection<MessageType> MessageTypes { get; set; } = [];

    public IReadOnlyCollection<MessageVersion> MessageVersions { get; set; } = [];

    public IReadOnlyCollection<DataSourceType> DataSourceTypes { get; set; } = [];

    public IReadOnlyCollection<DataSourceVersion> DataSourceVersions { get; set; } = [];

    public IReadOnlyCollection<DataSourceVersionMessageVersion> DataSourceVersionMessageVersions { get; set; } = [];
}

public sealed class MessageType
{
    public required string EnumKey { get; set; }

    public string? BaseType { get; set; }

    public required string Abbreviation { get; set; }

    public char Type { get; set; }
}

public sealed class MessageVersion
{
    /// <summary>
    /// Stored as a plain string, so nothing here ties it to an existing MessageType entry.
    /// </summary>
    public required string MessageType { get; set; }

    public required string Version { get; set; }

    public required string MessageFormat { get; set; }

    public bool IsOrdered { get; set; }

    public bool IsCompressed { get; set; }

    public required string IngestionScript { get; set; }

    public required string FieldsJson { get; set; }

    /// <summary>
    /// Nullable, unlike FieldsJson, so readers must allow for a missing options payload.
    /// </summary>
    public string? OptionsJson { get; set; }

    public bool IsExecutable { get; set; }
}

public sealed class DataSourceType
{
    public required string EnumKey { get; set; }

    public required string Provider { get; set; }
}

public sealed class DataSourceVersion
{
    public required string DataSourceType { get; set; }

    public required string EnumKey { get; set; }

    public string? Options { get; set; }
}

/// <summary>
/// Pairs one data source version with one message version; ProcessingOrder is an unchecked int with
/// no range or uniqueness rule here.
/// </summary>
public sealed class DataSourceVersionMessageVersion
{
    public required DataSourceVersionKey DataSourceVersion { get; set; }

    public required MessageVersionKey MessageVersion { get; set; }

    public int ProcessingOrder { get; set; }
}

/// <summary>
/// Has no equality override, so two keys with the same strings compare unequal as references and
/// cannot match each other in hash lookups.
/// </summary>
public sealed class DataSourceVersionKey
{
    public required string DataSourceType { get; set; }

    public required string Version { get; set; }
}

public sealed class MessageVersionKey
{
    public required string MessageType { get; set; }

    public required string Version { get; set; }
}
