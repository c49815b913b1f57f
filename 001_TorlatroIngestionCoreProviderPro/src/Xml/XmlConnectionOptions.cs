using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Xml;

/// <summary>
/// Represents the configuration options required to establish a connection to an XML data source, such as a directory
/// containing XML files.
/// </summary>
public sealed class XmlConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Gets the file system path to the directory that serves as the root location for processing operations.
    /// </summary>
    public string FolderPath { get; init; } = string.Empty;
}
