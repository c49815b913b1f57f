namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IProvider
{
    /// <summary>
    /// Throws when the provider cannot reach its source with the configured options.
    /// </summary>
    Task TestConnection(CancellationToken ct);
}
