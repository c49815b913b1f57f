namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
/// A provider that lists choices for its settings, such as databases or workspaces.
/// </summary>
public interface IProvideOptions
{
    IReadOnlyCollection<string> OptionSources { get; }

    Task<IReadOnlyList<ProviderOption>> GetOptions(string source, IReadOnlyDictionary<string, string> parameters, CancellationToken ct);
}
