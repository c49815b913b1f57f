/*
 * Holds the folder that CsvProvider joins with message types to find files.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Csv;

public sealed class CsvConnectionOptions : ConnectionOptionsBase
{
    public string FolderPath { get; init; } = string.Empty;
}
