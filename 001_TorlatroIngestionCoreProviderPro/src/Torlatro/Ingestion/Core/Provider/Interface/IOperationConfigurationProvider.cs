/*
 * Supplies an operation with its working folder, an extract-only flag and the compression type for
 * its output.
 */
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Provider.Interface;

public interface IOperationConfigurationProvider
{
    string WorkingFolder { get; }

    bool ExtractOnly { get; }

    CompressionType CompressionType { get; }
}
