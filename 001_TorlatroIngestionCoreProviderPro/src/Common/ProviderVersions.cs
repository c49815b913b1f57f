using System.Reflection;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Version each provider publishes about itself, for whoever is on the other end of a cross-language
///     boundary to check before a cycle starts. The dbt provider and the EOS classes it picks, the EOS
///     provider and what RecordType literals it knows - all of it is a contract two copies of the code
///     have to agree on, and nothing else today tells one copy that the other moved. A mismatch that
///     goes unchecked only shows up as an unexplained failure somewhere inside the cycle, a provider
///     that does not activate or one catch handler down from the one that ran, and by then the run
///     timeline does not say which side is out of date
/// </summary>
/// <remarks>
///     Each provider states its own answer on the type as <c>public const string Version</c>, so the
///     value sits next to the code it describes and the two move together in one edit. Everything that
///     wants it - the activation route, a boundary check - goes through here rather than carrying its
///     own copy
/// </remarks>
public static class ProviderVersions
{
    /// <summary>
    ///     Header the activation route writes the version on. The EOS Scala provider reads this exact name,
    ///     so it lives here once instead of in two places that have to stay in agreement
    /// </summary>
    public const string HttpHeaderName = "X-Torlatro-Provider-Version";

    /// <summary>Constant a provider type names its version under, <c>public const string Version = "x"</c></summary>
    private const string VersionFieldName = "Version";

    /// <summary>
    ///     What a provider that has not declared a number is reporting. Never empty, so the other side of
    ///     the comparison can still tell nine copies apart without every one of them having this class yet
    /// </summary>
    private const string DefaultVersion = "1.0.0";

    /// <summary>
    ///     Version the provider registered under <paramref name="providerKey" /> states about itself, or
    ///     null when the key names no provider - the caller decides what silence means rather than
    ///     guessing here that it means compatible
    /// </summary>
    public static string? GetVersion(string providerKey)
    {
        if (providerKey == null)
        {
            return null;
        }

        // A key with no registered type returns null, which the caller can tell apart from the
        // default version below.
        var providerType = ProviderMapper.GetProviderType(providerKey);
        if (providerType == null)
        {
            return null;
        }

        // FlattenHierarchy lets a derived provider type inherit a base type's public const
        // Version.
        var field = providerType.GetField(
            VersionFieldName,
            BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        // GetRawConstantValue reads a const only. A type without the field, or whose field is not
        // a string, reports DefaultVersion.
        return field?.GetRawConstantValue() as string ?? DefaultVersion;
    }
}
