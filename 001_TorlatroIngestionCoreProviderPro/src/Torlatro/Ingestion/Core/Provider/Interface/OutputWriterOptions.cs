using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Provider.Interface;

public sealed class OutputWriterOptions
{
    /// <summary>
    /// Rows per output file; 0 writes every row into one file.
    /// </summary>
    public int BatchSize { get; init; }

    public CompressionType CompressionType { get; init; } = CompressionType.None;

    /// <summary>
    /// Writes booleans as 1 and 0; only the database mapper reads it.
    /// </summary>
    public bool ConvertBooleanToNumeric { get; init; }

    /// <summary>
    /// Writes every value as it is instead of through the per-column database mapper.
    /// </summary>
    public bool SimpleMapping { get; init; }

    public PayloadCounter PayloadCounter { get; set; } = new();
}
