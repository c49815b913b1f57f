namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
/// A provider that writes its results as JSON-array files itself.
/// </summary>
public interface IJsonLiteProvider : IProvider
{
    /// <summary>
    /// Rows per output file; 0 writes every row into one file.
    /// </summary>
    int BatchSize { get; }

    /// <summary>
    /// Writes the files under workingFolder and returns each file with its message type.
    /// </summary>
    Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder);
}
