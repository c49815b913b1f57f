/*
 * Tells CsvProvider whether the first row is a header; Default leaves it false.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Csv;

public sealed class CsvProviderSettings : ISetting<CsvProviderSettings>
{
    public bool HasHeader { get; init; }

    public static CsvProviderSettings Default { get; } = new();
}
