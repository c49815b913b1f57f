using Torlatro.Ingestion.Communication.Events.Model;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Filters a metadata delivery before it reaches the validation database, so that one
/// provider delivering bad metadata cannot block everyone else's.
///
/// Each object is judged on its own. A type that claims an unregistered provider is
/// that provider's fault; a message type whose every owner is such a provider is
/// dropped with them; a message version owned only by failed providers goes as well.
///
/// Whatever cannot be attributed to a provider - a version of an unowned message type,
/// a claim on an unknown data source type - is reported separately as unattributed.
/// </summary>
public static class MetaConfigurationValidator
{
    public static MetaConfigurationValidation Validate(
        MetaConfiguration configuration,
        IReadOnlyCollection<string> knownProviders,
        IReadOnlyCollection<string> knownMessageFormats)
    {
        // All key comparisons in this validator are ordinal and case-insensitive, so "Foo" and
        // "foo" count as the same key and as duplicates.
        var providers = new HashSet<string>(knownProviders, StringComparer.OrdinalIgnoreCase);
        var formats = new HashSet<string>(knownMessageFormats, StringComparer.OrdinalIgnoreCase);
        var baseTypes = new HashSet<string>(configuration.BaseTypes, StringComparer.OrdinalIgnoreCase);

        var errors = new ProviderErrors();
        var ownership = Ownership.Build(configuration);

        // Which objects must go, found by judging each one on its own.
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var malformed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var malformedVersions = new HashSet<(string Type, string Version)>(KeyPairComparer.Instance);
        var failedVersions = new HashSet<(string DataSourceType, string Version)>(KeyPairComparer.Instance);

        // -- data source types ----------------------------------------------------------
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dataSourceType in configuration.DataSourceTypes)
        {
            // An unknown provider is recorded under that provider's own key, so it appears in
            // FailedProviders and everything it owns is pruned.
            if (!providers.Contains(dataSourceType.Provider))
            {
                failed.Add(dataSourceType.EnumKey);
                errors.Add(dataSourceType.Provider, $"data source type '{dataSourceType.EnumKey}' references unknown provider " +
                                                    $"'{dataSourceType.Provider}'");
            }

            // The first occurrence passes and a later duplicate fails, but failed is keyed by
            // EnumKey, so both copies are dropped in Prune.
            if (!seen.Add(dataSourceType.EnumKey))
            {
                failed.Add(dataSourceType.EnumKey);
                errors.Add(dataSourceType.Provider, $"duplicate data source type '" + dataSourceType.EnumKey + "'");
            }

            foreach (var error in MetadataIdentifierValidator.DataSourceTypeErrors(dataSourceType))
            {
                failed.Add(dataSourceType.EnumKey);
                errors.Add(dataSourceType.Provider, error);
            }
        }

        // -- message types ------------------------------------------------------------
        //
        // The message versions below are judged against the delivered types, so these
        // come first.
        var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var messageType in configuration.MessageTypes)
        {
            // Owners come only from pairings; a message type no pairing reaches has none, and its
            // errors become unattributed.
            var owners = ownership.MessageTypeOwners.GetValueOrDefault(messageType.EnumKey);

            if (messageType.BaseType is not null && !baseTypes.Contains(messageType.BaseType))
            {
                malformed.Add(messageType.EnumKey);
                errors.AddForOwners(owners, $"message type '{messageType.EnumKey}' references unknown base type " +
                                            $"'{messageType.BaseType}'");
            }

            // Duplicate detection depends on typeNames, which the version checks below also read,
            // so this loop must run first.
            if (!typeNames.Add(messageType.EnumKey))
            {
                malformed.Add(messageType.EnumKey);
                errors.AddForOwners(owners, $"duplicate message type '" + messageType.EnumKey + "'");
            }

            foreach (var error in MetadataIdentifierValidator.MessageTypeErrors(messageType))
            {
                malformed.Add(messageType.EnumKey);
                errors.AddForOwners(owners, error);
            }
        }

        // -- message versions ---------------------------------------------------------
        var versionKeys = new HashSet<(string Type, string Version)>(KeyPairComparer.Instance);
        foreach (var messageVersion in configuration.MessageVersions)
        {
            var key = (messageVersion.MessageType, messageVersion.Version);
            var owners = ownership.MessageVersionOwners.GetValueOrDefault(key);
            var name = messageVersion.MessageType + "/" + messageVersion.Version;

            // Compared against every delivered type name, including types marked malformed above;
            // their versions still go in Prune through droppedMessageTypes.
            if (!typeNames.Contains(messageVersion.MessageType))
            {
                malformedVersions.Add(key);
                errors.AddForOwners(owners, $"message version '{name}' references unknown message type " +
                                            $"'{messageVersion.MessageType}'");
            }

            if (!formats.Contains(messageVersion.MessageFormat))
            {
                malformedVersions.Add(key);
                errors.AddForOwners(owners, $"message version '{name}' references unknown message format " +
                                            $"'{messageVersion.MessageFormat}'");
            }

            if (!versionKeys.Add(key))
            {
                malformedVersions.Add(key);
                errors.AddForOwners(owners, $"duplicate message version '" + name + "'");
            }

            foreach (var error in MetadataIdentifierValidator.MessageVersionErrors(messageVersion))
            {
                malformedVersions.Add(key);
                errors.AddForOwners(owners, error);
            }
        }

        // -- data source versions (the claims) ------------------------------------------
        var claimKeys = new HashSet<(string DataSourceType, string Version)>(KeyPairComparer.Instance);
        foreach (var version in configuration.DataSourceVersions)
        {
            var key = (version.DataSourceType, version.EnumKey);
            var name = version.DataSourceType + "/" + version.EnumKey;

            // DataSourceTypeProvider keeps the first provider for a duplicated key, so claims on a
            // duplicated type are attributed to that first provider.
            if (!ownership.DataSourceTypeProvider.TryGetValue(version.DataSourceType, out var owner))
            {
                failedVersions.Add(key);

                // Nobody owns the claimed type, so the claim has nobody to fail on. It
                // belongs to the unattributed set - and must be reported rather than
                // silently thrown away here.
                errors.AddForOwners(null, $"data source version '{name}' references unknown data source type " +
                                          $"'{version.DataSourceType}'");

                continue;
            }

            // Only claims on an owned type reach the duplicate check; an unowned claim has already
            // been marked and skipped.
            if (!claimKeys.Add(key))
            {
                failedVersions.Add(key);
                errors.Add(owner, "duplicate data source version '" + name + "'");
            }
        }

        return Prune(configuration, ownership, errors, failed, malformed, malformedVersions, failedVersions);
    }

    private static MetaConfigurationValidation Prune(
        MetaConfiguration configuration,
        Ownership ownership,
        ProviderErrors errors,
        IReadOnlySet<string> failed,
        IReadOnlySet<string> malformed,
        IReadOnlySet<(string Type, string Version)> malformedVersions,
        IReadOnlySet<(string DataSourceType, string Version)> failedVersions)
    {
        // Any provider with at least one error counts as failed, even when the error came from a
        // message type it only co-owns.
        var failedProviders = errors.FailedProviders;

        // Every data source type of a failed provider is dropped, including ones with no error of
        // their own.
        var droppedDataSourceTypes = configuration.DataSourceTypes
            .Where(x => failedProviders.Contains(x.Provider) || failed.Contains(x.EnumKey))
            .Select(x => x.EnumKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A type also leaves the delivery when every provider that owns it has failed.
        // A type one healthy provider still shares is unaffected, whoever else owned it.
        var droppedMessageTypes = configuration.MessageTypes
            .Where(x => malformed.Contains(x.EnumKey) ||
                       IsOwnedOnlyByFailed(ownership.MessageTypeOwners.GetValueOrDefault(x.EnumKey), failedProviders))
            .Select(x => x.EnumKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A version is removed along with its type: the database has no version for a type
        // it does not know and would reject the reference.
        //
        // A version is also removed when it is malformed itself, or when every provider
        // that owns it has failed.
        var droppedMessageVersions = configuration.MessageVersions
            .Where(x => malformedVersions.Contains((x.MessageType, x.Version)) ||
                       droppedMessageTypes.Contains(x.MessageType) ||
                       IsOwnedOnlyByFailed(
                           ownership.MessageVersionOwners.GetValueOrDefault((x.MessageType, x.Version)),
                           failedProviders))
            .Select(x => (x.MessageType, x.Version))
            .ToHashSet(KeyPairComparer.Instance);

        // Claims of *any* provider go with their data source type, or when they were
        // judged invalid themselves.
        var droppedDataSourceVersions = configuration.DataSourceVersions
            .Where(x => failedVersions.Contains((x.DataSourceType, x.EnumKey)) || droppedDataSourceTypes.Contains(x.DataSourceType))
            .Select(x => (x.DataSourceType, x.EnumKey))
            .ToHashSet(KeyPairComparer.Instance);

        // BaseTypes pass through unfiltered because they are only a lookup for message types and
        // belong to no provider.
        var filtered = new MetaConfiguration
        {
            BaseTypes = configuration.BaseTypes,
            MessageTypes = configuration.MessageTypes.Where(x => !droppedMessageTypes.Contains(x.EnumKey)).ToList(),
            MessageVersions = configuration.MessageVersions
                .Where(x => !droppedMessageVersions.Contains((x.MessageType, x.Version)))
                .ToList(),
            DataSourceTypes = configuration.DataSourceTypes
                .Where(x => !droppedDataSourceTypes.Contains(x.EnumKey))
                .ToList(),
            DataSourceVersions = configuration.DataSourceVersions
                .Where(x => !droppedDataSourceVersions.Contains((x.DataSourceType, x.EnumKey)))
                .ToList(),
            // A pairing goes when either its data source version or its message version
            // has gone.
            DataSourceVersionMessageVersions = configuration.DataSourceVersionMessageVersions
                .Where(x => !droppedDataSourceVersions.Contains((x.DataSourceVersion.DataSourceType, x.DataSourceVersion.Version)) &&
                            !droppedMessageVersions.Contains((x.MessageVersion.MessageType, x.MessageVersion.Version)))
                .ToList()
        };

        // AppliedProviders is read from the surviving data source types. A healthy provider all of
        // whose types were dropped, for example as duplicates, appears in neither applied nor
        // failed.
        return new MetaConfigurationValidation
        {
            Configuration = filtered,
            AppliedProviders = filtered.DataSourceTypes.Select(x => x.Provider).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            SkippedProviders = errors.ByProvider,
            UnattributedErrors = errors.Unattributed,
            FailedProviders = failedProviders,
            DroppedDataSourceTypes = droppedDataSourceTypes,
            DroppedDataSourceVersions = droppedDataSourceVersions,
            DroppedMessageTypes = droppedMessageTypes,
            DroppedMessageVersions = droppedMessageVersions
        };
    }

    /// <summary>True when the object has at least one owner and every one of them failed: nobody healthy still stands behind it.</summary>
    private static bool IsOwnedOnlyByFailed(IReadOnlyCollection<string>? owners, IReadOnlySet<string> failedProviders) =>
        owners is { Count: > 0 } && owners.All(failedProviders.Contains);

    /// <summary>
    /// Who owns which metadata, by provider key.
    /// </summary>
    private sealed class Ownership
    {
        /// <summary>
        /// Ownership flows from data source type to provider, and then through each pairing to a
        /// message type and message version. Pairings whose data source type is not delivered add
        /// no owner.
        /// </summary>
        public static Ownership Build(MetaConfiguration configuration)
        {
            var ownership = new Ownership();

            foreach (var dataSourceType in configuration.DataSourceTypes)
            {
                // TryAdd keeps the first provider when a data source type key repeats; later
                // duplicates are ignored for attribution.
                ownership.DataSourceTypeProvider.TryAdd(dataSourceType.EnumKey, dataSourceType.Provider);
            }

            foreach (var pair in configuration.DataSourceVersionMessageVersions)
            {
                if (!ownership.DataSourceTypeProvider.TryGetValue(pair.DataSourceVersion.DataSourceType, out var provider))
                {
                    continue;
                }

                Owners(ownership.MessageTypeOwners, pair.MessageVersion.MessageType).Add(provider);
                Owners(ownership.MessageVersionOwners,
                    (pair.MessageVersion.MessageType, pair.MessageVersion.Version)).Add(provider);
            }

            return ownership;

            // Creates the owner set on first use, so every key present in the map has at least one
            // provider.
            static HashSet<string> Owners<TKey>(Dictionary<TKey, HashSet<string>> map, TKey key)
            {
                if (!map.TryGetValue(key, out var owners))
                {
                    owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    map[key] = owners;
                }

                return owners;
            }
        }

        /// <summary>Provider key per data source type enum key, for attributing claims.</summary>
        public Dictionary<string, string> DataSourceTypeProvider { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Provider keys that own a message type, through claims up to it.</summary>
        public Dictionary<string, HashSet<string>> MessageTypeOwners { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Provider keys that own a message version.</summary>
        public Dictionary<(string Type, string Version), HashSet<string>> MessageVersionOwners { get; } =
            new(KeyPairComparer.Instance);
    }

    /// <summary>
    /// Collects errors per provider and unattributed errors. Having any entry marks a provider as
    /// failed.
    /// </summary>
    private sealed class ProviderErrors
    {
        private readonly Dictionary<string, List<string>> _byProvider =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly List<string> _unattributed = [];

        /// <summary>
        /// Recomputed as a fresh set on every read, so read it once and reuse it, as Prune does.
        /// </summary>
        public IReadOnlySet<string> FailedProviders =>
            _byProvider.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The result shares the inner lists; copying happens only at the dictionary level.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyCollection<string>> ByProvider =>
            _byProvider.ToDictionary(x => x.Key, x => (IReadOnlyCollection<string>)x.Value, StringComparer.OrdinalIgnoreCase);

        public IReadOnlyCollection<string> Unattributed => _unattributed;

        public void Add(string provider, string message)
        {
            if (!_byProvider.TryGetValue(provider, out var messages))
            {
                messages = [];
                _byProvider[provider] = messages;
            }

            messages.Add(message);
        }

        /// <summary>
        /// One error against however many providers are to blame; with none it goes
        /// to the unattributed errors.
        /// </summary>
        public void AddForOwners(IReadOnlyCollection<string>? owners, string message)
        {
            if (owners is null || owners.Count == 0)
            {
                _unattributed.Add(message);
                return;
            }

            foreach (var owner in owners)
            {
                Add(owner, message);
            }
        }
    }

    /// <summary>
    /// Compares tuple keys such as (type, version) case-insensitively on both parts, matching the
    /// string sets above.
    /// </summary>
    private sealed class KeyPairComparer : IEqualityComparer<(string, string)>
    {
        public static readonly KeyPairComparer Instance = new();

        public bool Equals((string, string) x, (string, string) y) =>
            string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null parts hash like empty strings, so a null part cannot throw here. Equals still tells
        /// null and empty apart.
        /// </summary>
        public int GetHashCode((string, string) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1 ?? string.Empty),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2 ?? string.Empty));
    }
}
