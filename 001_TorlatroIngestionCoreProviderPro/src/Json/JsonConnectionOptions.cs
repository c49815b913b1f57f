/*
 * Connection options for the JSON provider; FolderPath is the directory that holds the
 * message-type files.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;


using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Json;

public sealed class JsonConnectionOptions : ConnectionOptionsBase
{
    public string FolderPath { get; init; } = string.Empty;
}
