/*
 * Applies a submitted metadata configuration to one tenant's stored rows inside one transaction,
 * matching stored rows to submitted ones and adding, updating, soft-deleting or keeping each row.
 * UpdateConfiguration validates the input against the stored providers and message formats, and
 * finds which stored rows belong to providers that failed validation. It then processes base
 * types, message types, message versions, data source types, data source versions and their links,
 * in that fixed order. Each step saves before the next and publishes its results as caches on a
 * shared ProcessingContext, so later steps can resolve references by key. Stored rows missing from
 * the input are kept untouched when protected and soft-deleted with the version id otherwise; only
 * links are physically removed.
 */
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Meta.Base;
using Torlatro.Ingestion.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Instances hold an injected context and transaction provider and keep no state between calls; all
/// per-update state lives in a ProcessingContext created inside UpdateConfiguration.
/// </summary>
public sealed class MetaConfigurationService : IMetaConfigurationService
{
    private readonly IMetaConfigurationContext _ingestionGlobalContext;
    private readonly IDbContextTransactionProvider _transactionProvider;

    public MetaConfigurationService(
        IMetaConfigurationContext ingestionGlobalContext,
        IDbContextTransactionProvider transactionProvider)
    {
        _ingestionGlobalContext = ingestionGlobalContext;
        _transactionProvider = transactionProvider;
    }

    /// <summary>
    /// Returns the validation outcome, not the write result; the writes only change what is stored.
    /// The step order matters because each Process call reads caches filled by the previous
    /// assignment: message types resolve base types, versions resolve their types, and links
    /// resolve both kinds of versions.
    /// </summary>
    public async Task<MetaConfigurationUpdateResult> UpdateConfiguration(
        MetaConfiguration configuration,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        // Provider ids are kept next to their keys because validation reports failed providers by
        // key, while stored rows reference providers by id.
        var providers = await _ingestionGlobalContext.Providers
            .Select(x => new { x.ProviderId, x.EnumKey })
            .ToListAsync(ct);

        var messageFormats = await _ingestionGlobalContext.MessageFormats
            .Select(x => x.EnumKey)
            .ToListAsync(ct);

        // Only validation.Configuration is written; the rest of the validation result (failed
        // providers and dropped items) decides which stored rows are protected from deletion.
        var validation = MetaConfigurationValidator.Validate(
            configuration,
            providers.Select(x => x.EnumKey).ToList(),
            messageFormats);

        var validConfiguration = validation.Configuration;

        // Translates failed provider keys into ids, for example FailedProviders {"P1"} with
        // provider P1 stored as id 7 gives {7}.
        var failedProviderIds = providers
            .Where(x => validation.FailedProviders.Contains(x.EnumKey))
            .Select(x => x.ProviderId)
            .ToHashSet();

        await _transactionProvider.WithTransaction(async () =>
        {
            // With no failed provider the shared empty ProtectedRows.None is used and the four
            // ownership queries are skipped.
            var protectedRows = failedProviderIds.Count == 0
                ? ProtectedRows.None
                : await LoadProtectedRows(failedProviderIds, tenantId, ct);

            // BaseTypes is set in the initializer because its setter builds CachedBaseTypes, which
            // ProcessMessageTypes reads on the next line.
            var context = new ProcessingContext(validation, protectedRows)
            {
                BaseTypes = await ProcessBaseTypes(validConfiguration.BaseTypes, tenantId, versionId, ct)
            };

            // Setting MessageTypes also fills ProtectedMessageTypeIds, which
            // IsProtectedMessageVersion needs during the following step.
            context.MessageTypes = await ProcessMessageTypes(validConfiguration.MessageTypes, context, tenantId, versionId, ct);

            context.MessageVersions = await ProcessMessageVersions(validConfiguration.MessageVersions, context, tenantId, versionId, ct);

            // Data source types depend on nothing cached so far; they come after message versions
            // only by the fixed order, and must precede data source versions.
            context.DataSourceTypes = await ProcessDataSourceTypes(validConfiguration.DataSourceTypes, context, tenantId, versionId, ct);

            context.DataSourceVersions = await ProcessDataSourceVersions(validConfiguration.DataSourceVersions, context, tenantId, versionId, ct);

            // Runs last because it resolves both ends of each link through the caches set by the
            // two version steps.
            context.RDataSourceVersionMessageVersions = await ProcessDataSourceVersionsMessageVersions(
                validConfiguration.DataSourceVersionMessageVersions,
                context,
                tenantId,
                ct);
        }, true);

        return validation.ToUpdateResult();
    }

    // Loads the rows owned by failed providers: their data source versions, and the message versions and
    // message types that are reached only through links from data source versions of failed providers.
    private async Task<ProtectedRows> LoadProtectedRows(
        IReadOnlySet<int> failedProviderIds,
        int tenantId,
        CancellationToken ct)
    {
        // Loads only id pairs for the tenant, including soft-deleted rows, and traces ownership in
        // memory.
        var dataSourceTypes = await _ingestionGlobalContext.DataSourceTypes
            .Where(x => x.TenantId == tenantId)
            .Select(x => new { x.DataSourceTypeId, x.ProviderId })
            .ToListAsync(ct);

        var dataSourceVersionType = await _ingestionGlobalContext.DataSourceVersions
            .Where(x => x.TenantId == tenantId)
            .Select(x => new { x.DataSourceVersionId, x.DataSourceTypeId })
            .ToListAsync(ct);

        var links = await _ingestionGlobalContext.RDataSourceVersionMessageVersions
            .Where(x => x.TenantId == tenantId)
            .Select(x => new { x.DataSourceVersionId, x.MessageVersionId })
            .ToListAsync(ct);

        var messageVersionType = await _ingestionGlobalContext.MessageVersions
            .Where(x => x.TenantId == tenantId)
            .Select(x => new { x.MessageVersionId, x.MessageTypeId })
            .ToListAsync(ct);

        // Ownership chain: a data source type has one provider, a data source version inherits its
        // type's provider, and a message version collects the providers of every data source
        // version linked to it.
        var dataSourceTypeProvider = dataSourceTypes.ToDictionary(x => x.DataSourceTypeId, x => x.ProviderId);

        // Versions whose type is not among this tenant's types get no provider and are skipped.
        var dataSourceVersionProvider = dataSourceVersionType
            .Where(x => dataSourceTypeProvider.ContainsKey(x.DataSourceTypeId))
            .ToDictionary(x => x.DataSourceVersionId, x => dataSourceTypeProvider[x.DataSourceTypeId]);

        // Example: message version 40 linked from data source versions owned by providers 7 and 9
        // gets owners {7, 9}; it is protected only if both 7 and 9 failed.
        var messageVersionOwners = new Dictionary<int, HashSet<int>>();
        foreach (var link in links)
        {
            if (dataSourceVersionProvider.TryGetValue(link.DataSourceVersionId, out var providerId))
                Owners(messageVersionOwners, link.MessageVersionId).Add(providerId);
        }

        // A message type's owners are the union of its versions' owners, so a type with any
        // version reachable from a healthy provider is not protected.
        var messageTypeOwners = new Dictionary<int, HashSet<int>>();
        foreach (var version in messageVersionType)
        {
            if (messageVersionOwners.TryGetValue(version.MessageVersionId, out var owners))
                Owners(messageTypeOwners, version.MessageTypeId).UnionWith(owners);
        }

        return new ProtectedRows
        {
            ProviderIds = failedProviderIds,
            DataSourceVersionIds = dataSourceVersionProvider
                .Where(x => failedProviderIds.Contains(x.Value))
                .Select(x => x.Key)
                .ToHashSet(),
            MessageVersionIds = OwnedOnlyByFailed(messageVersionOwners, failedProviderIds),
            MessageTypeIds = OwnedOnlyByFailed(messageTypeOwners, failedProviderIds)
        };
    }

    // Keys whose every owning provider is a failed provider. An unowned key is never protected.
    private static HashSet<int> OwnedOnlyByFailed(
        Dictionary<int, HashSet<int>> owners,
        IReadOnlySet<int> failedProviderIds) =>
        owners.Where(x => x.Value.Count > 0 && x.Value.All(failedProviderIds.Contains))
            .Select(x => x.Key)
            .ToHashSet();

    /// <summary>
    /// Get-or-create helper; the returned set is stored in the map, so adding to it updates the map
    /// entry.
    /// </summary>
    private static HashSet<int> Owners(Dictionary<int, HashSet<int>> map, int key)
    {
        if (!map.TryGetValue(key, out var owners))
        {
            owners = [];
            map[key] = owners;
        }

        return owners;
    }

    /// <summary>
    /// No protection predicate is passed, so every stored base type absent from the input is
    /// soft-deleted.
    /// </summary>
    private async Task<EntityResult<CBaseType>> ProcessBaseTypes(
        IReadOnlyCollection<string> input,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        var existing = await _ingestionGlobalContext.BaseTypes
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // Keys are compared ignoring case, so a stored "Temp" and an input "temp" are the same row
        // and the update rewrites the stored key to "temp".
        var compareResult = Compare(existing,
            input.Select(x => new CBaseType
            {
                TenantId = tenantId,
                EnumKey = x,
                CreatedVersionId = versionId
            }).ToList(),
            e => e.EnumKey,
            StringComparer.OrdinalIgnoreCase);

        Update(compareResult, versionId, (o, n) =>
        {
            o.EnumKey = n.EnumKey;
        });

        _ingestionGlobalContext.BaseTypes.AddRange(compareResult.ToAdd);
        // Saving here fills in the ids of added rows, which the message type step reads through
        // CachedBaseTypes.
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    private async Task<EntityResult<CMessageType>> ProcessMessageTypes(
        IReadOnlyCollection<MessageType> input,
        ProcessingContext context,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        var existing = await _ingestionGlobalContext.MessageTypes
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // Captured before Update rewrites keys, so it maps ids to the keys as stored;
        // IsProtectedMessageVersion uses it to match validation's dropped versions, which are
        // identified by key.
        context.ExistingMessageTypeKeys = existing.ToDictionary(x => x.MessageTypeId, x => x.EnumKey);

        // The CachedBaseTypes indexer throws KeyNotFoundException for a base type key not present
        // after the base type step.
        var compareResult = Compare(existing,
            input.Select(x => new CMessageType
            {
                TenantId = tenantId,
                EnumKey = x.EnumKey,
                BaseTypeId = x.BaseType == null ? null : context.CachedBaseTypes[x.BaseType].BaseTypeId,
                Abbreviation = x.Abbreviation,
                GraphElementType = x.Type.ToString()
            }).ToList(),
            e => e.EnumKey,
            StringComparer.OrdinalIgnoreCase,
            // Protected = dropped by validation for configuration errors, or owned only by providers
            // that failed.
            isProtected: e => context.ProtectedRows.MessageTypeIds.Contains(e.MessageTypeId) ||
                              context.Validation.DroppedMessageTypes.Contains(e.EnumKey));

        // Only matched pairs are changed here; Update also stamps versions and clears any earlier
        // soft delete, so a previously deleted type listed again is revived.
        Update(compareResult, versionId, (o, n) =>
        {
            o.EnumKey = n.EnumKey;
            o.BaseTypeId = n.BaseTypeId;
            o.Abbreviation = n.Abbreviation;
            o.GraphElementType = n.GraphElementType;
        });

        _ingestionGlobalContext.MessageTypes.AddRange(compareResult.ToAdd);
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    private async Task<EntityResult<CMessageVersion>> ProcessMessageVersions(
        IReadOnlyCollection<MessageVersion> input,
        ProcessingContext context,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        var messageVersions = await _ingestionGlobalContext.MessageVersions
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // Formats are not filtered by tenant, and the indexer below throws for a format key that
        // is not stored.
        var messageFormat = await _ingestionGlobalContext.MessageFormats
            .ToDictionaryAsync(x => x.EnumKey, x => x, StringComparer.OrdinalIgnoreCase, ct);

        // Matched on (message type id, version), with the version compared ignoring case, so
        // moving a version to another type counts as a delete plus an add. Empty JSON strings are
        // stored as null.
        var compareResult = Compare(messageVersions,
            input.Select(x => new CMessageVersion
            {
                TenantId = tenantId,
                MessageTypeId = context.CachedMessageTypes[x.MessageType].MessageTypeId,
                MessageFormatId = messageFormat[x.MessageFormat].MessageFormatId,
                Version = x.Version,
                IsCompressed = x.IsCompressed,
                IsExecutable = x.IsExecutable,
                IsOrdered = x.IsOrdered,
                Fields = string.IsNullOrEmpty(x.FieldsJson) ? null : x.FieldsJson,
                Options = string.IsNullOrEmpty(x.OptionsJson) ? null : x.OptionsJson,
                IngestionScript = x.IngestionScript
            }).ToList(),
            e => (e.MessageTypeId, e.Version),
            CaseInsensitiveComparer.Instance,
            isProtected: e => context.IsProtectedMessageVersion(e));

        // Protected versions appear in neither ToUpdate nor ToDelete, so Update leaves them
        // exactly as stored.
        Update(compareResult, versionId, (o, n) =>
        {
            o.MessageTypeId = n.MessageTypeId;
            o.MessageFormatId = n.MessageFormatId;
            o.Version = n.Version;
            o.Fields = n.Fields;
            o.Options = n.Options;
            o.IngestionScript = n.IngestionScript;
            o.IsCompressed = n.IsCompressed;
            o.IsExecutable = n.IsExecutable;
            o.IsOrdered = n.IsOrdered;
        });

        _ingestionGlobalContext.MessageVersions.AddRange(compareResult.ToAdd);
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    private async Task<EntityResult<CDataSourceType>> ProcessDataSourceTypes(
        IReadOnlyCollection<DataSourceType> input,
        ProcessingContext context,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        var dataSourceTypes = await _ingestionGlobalContext.DataSourceTypes
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // All providers are loaded regardless of tenant; an input provider key that is not stored
        // makes the indexer throw.
        var providers = await _ingestionGlobalContext.Providers
            .ToDictionaryAsync(x => x.EnumKey, x => x, StringComparer.OrdinalIgnoreCase, ct);

        // Captured before Update, like ExistingMessageTypeKeys, for IsProtectedDataSourceVersion
        // to map type ids back to stored keys.
        context.ExistingDataSourceTypeKeys = dataSourceTypes.ToDictionary(x => x.DataSourceTypeId, x => x.EnumKey);

        var compareResult = Compare(dataSourceTypes,
            input.Select(x => new CDataSourceType
            {
                TenantId = tenantId,
                EnumKey = x.EnumKey,
                ProviderId = providers[x.Provider].ProviderId
            }).ToList(),
            e => e.EnumKey,
            StringComparer.OrdinalIgnoreCase,
            // Protected = dropped by validation for configuration errors, or owned by a provider
            // that failed.
            isProtected: e => context.ProtectedRows.ProviderIds.Contains(e.ProviderId) ||
                              context.Validation.DroppedDataSourceTypes.Contains(e.EnumKey));

        Update(compareResult, versionId, (o, n) =>
        {
            o.EnumKey = n.EnumKey;
            o.ProviderId = n.ProviderId;
        });

        _ingestionGlobalContext.DataSourceTypes.AddRange(compareResult.ToAdd);
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    private async Task<EntityResult<CDataSourceVersion>> ProcessDataSourceVersions(
        IReadOnlyCollection<DataSourceVersion> input,
        ProcessingContext context,
        int tenantId,
        int versionId,
        CancellationToken ct)
    {
        // Saving after this step makes the ids of added data source versions available to the link
        // step through CachedDataSourceVersions.
        var dataSourceVersions = await _ingestionGlobalContext.DataSourceVersions
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // The input's EnumKey becomes the stored Version; rows match on (data source type id,
        // version) ignoring case. Unlike the link step, an unknown data source type key here
        // throws.
        var compareResult = Compare(dataSourceVersions,
            input.Select(x => new CDataSourceVersion
            {
                TenantId = tenantId,
                Version = x.EnumKey,
                DataSourceTypeId = context.CachedDataSourceTypes[x.DataSourceType].DataSourceTypeId,
                OptionsJson = string.IsNullOrEmpty(x.Options) ? null : x.Options
            }).ToList(),
            e => (e.DataSourceTypeId, e.Version),
            CaseInsensitiveComparer.Instance,
            isProtected: e => context.IsProtectedDataSourceVersion(e));

        Update(compareResult, versionId, (o, n) =>
        {
            o.Version = n.Version;
            o.DataSourceTypeId = n.DataSourceTypeId;
            o.OptionsJson = n.OptionsJson;
        });

        _ingestionGlobalContext.DataSourceVersions.AddRange(compareResult.ToAdd);
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    private async Task<EntityResult<RDataSourceVersionMessageVersion>> ProcessDataSourceVersionsMessageVersions(
        IReadOnlyCollection<DataSourceVersionMessageVersion> input,
        ProcessingContext context,
        int? tenantId,
        CancellationToken ct)
    {
        // tenantId is nullable here, and the int passed in converts to it, so the filter matches
        // this tenant's links.
        var dataSourceVersionMessageVersions = await _ingestionGlobalContext.RDataSourceVersionMessageVersions
            .Where(x => x.TenantId == tenantId)
            .ToListAsync(ct);

        // Endpoints are resolved leniently: a missing type or version yields id 0, and the filters
        // below drop that link instead of throwing.
        var mapped = input.Select(x =>
        {
            // The type id is resolved first because version caches are keyed by (type id,
            // version), e.g. ("Sensor", "v2") becomes (12, "v2") and then data source version 55.
            var dataSourceTypeId = context.CachedDataSourceTypes.GetValueOrDefault(x.DataSourceVersion.DataSourceType)?.DataSourceTypeId ?? 0;
            var messageTypeId = context.CachedMessageTypes.GetValueOrDefault(x.MessageVersion.MessageType)?.MessageTypeId ?? 0;

            return new RDataSourceVersionMessageVersion
            {
                TenantId = tenantId,
                DataSourceVersionId = context.CachedDataSourceVersions.GetValueOrDefault((dataSourceTypeId, x.DataSourceVersion.Version))?.DataSourceVersionId ?? 0,
                MessageVersionId = context.CachedMessageVersions.GetValueOrDefault((messageTypeId, x.MessageVersion.Version))?.MessageVersionId ?? 0,
                ProcessingOrder = x.ProcessingOrder
            };
        })
        .Where(x => x.DataSourceVersionId > 0)
        .Where(x => x.MessageVersionId > 0)
        .ToList();

        // Links match on the id pair with the default tuple comparer; a link whose pair is
        // unchanged is only updated.
        var compareResult = Compare(dataSourceVersionMessageVersions,
            mapped,
            e => (e.DataSourceVersionId, e.MessageVersionId),
            isProtected: context.IsProtectedLink);

        // Links have no version stamps, so an update only copies ProcessingOrder.
        foreach (var (existing, incoming) in compareResult.ToUpdate)
        {
            existing.ProcessingOrder = incoming.ProcessingOrder;
        }

        _ingestionGlobalContext.RDataSourceVersionMessageVersions.AddRange(compareResult.ToAdd);
        // Unlike the entity tables, stale links are removed outright; protected links are in
        // neither list and stay.
        _ingestionGlobalContext.RDataSourceVersionMessageVersions.RemoveRange(compareResult.ToDelete);
        await _ingestionGlobalContext.SaveChangesAsync(ct);

        return compareResult;
    }

    /// <summary>
    /// Applies version stamps to a compare result; Protected rows are deliberately not visited.
    /// </summary>
    private static void Update<T>(
        EntityResult<T> result,
        int versionId,
        Action<T, T>? updateAction = null)
        where T : class, IVersionEntity
    {
        foreach (var x in result.ToAdd)
        {
            x.CreatedVersionId = versionId;
            x.UpdatedVersionId = versionId;
        }

        // A null action still stamps matched rows without copying any fields.
        updateAction ??= (_, _) => { };

        foreach (var (e1, e2) in result.ToUpdate)
        {
            updateAction(e1, e2);
            e1.UpdatedVersionId = versionId;
            // Clearing the deletion stamp revives a matched row that an earlier update had
            // soft-deleted.
            e1.DeletedVersionId = null;
        }

        // Rows already soft-deleted keep the version id of their first deletion instead of being
        // re-stamped.
        foreach (var x in result.ToDelete.Where(x => !x.DeletedVersionId.HasValue))
        {
            x.DeletedVersionId = versionId;
        }
    }

    /// <summary>
    /// Splits stored (first) and submitted (second) rows into four lists using a keyed full outer
    /// join. Example with case-insensitive keys: stored {A, B}, input {a, C} gives ToUpdate (A, a),
    /// ToAdd C, and B in ToDelete or Protected depending on isProtected.
    /// </summary>
    private static EntityResult<T> Compare<T, TKey>(
        IEnumerable<T> first,
        IEnumerable<T> second,
        Func<T, TKey> getKey,
        IEqualityComparer<TKey>? cmp = null,
        Func<T, bool>? isProtected = null)
    {
        return first.FullOuterJoin(second, getKey, getKey, (e1, e2, _) => (Old: e1, New: e2), cmp).Aggregate(new EntityResult<T>(), (result, tuple) =>
        {
            // The pair's Old is null only when the key exists only in the input.
            if (tuple.Old == null)
            {
                result.ToAdd.Add(tuple.New!);
            }
            else if (tuple.New == null)
            {
                // The predicate sees only stored rows missing from the input; without a predicate
                // every such row is deleted.
                if (isProtected?.Invoke(tuple.Old) == true)
                    result.Protected.Add(tuple.Old);
                else
                    result.ToDelete.Add(tuple.Old);
            }
            else
            {
                result.ToUpdate.Add(tuple);
            }

            return result;
        });
    }

    /// <summary>
    /// Holds one step's split; Existing is what later steps may reference, built after Update has
    /// copied the new values into the Old rows.
    /// </summary>
    private sealed class EntityResult<T>
    {
        // Rows that remain after this update: added, updated and protected.
        public IEnumerable<T> Existing => ToAdd.Concat(ToUpdate.Select(x => x.Old)).Concat(Protected);

        /// <summary>
        /// Settable only at creation, and each list starts empty, so Compare can append to a fresh
        /// instance.
        /// </summary>
        public IList<T> ToAdd { get; init; } = new List<T>();
        public IList<(T Old, T New)> ToUpdate { get; init; } = new List<(T Old, T New)>();
        public IList<T> ToDelete { get; init; } = new List<T>();
        public IList<T> Protected { get; init; } = new List<T>();
    }

    /// <summary>
    /// Per-update state shared by all steps. Each entity setter rebuilds a lookup cache from
    /// Existing and records the ids of that step's protected rows, so setters must run in step
    /// order before the caches are read.
    /// </summary>
    private sealed class ProcessingContext
    {
        public ProcessingContext(MetaConfigurationValidation validation, ProtectedRows protectedRows)
        {
            Validation = validation;
            ProtectedRows = protectedRows;
        }

        public MetaConfigurationValidation Validation { get; }

        public ProtectedRows ProtectedRows { get; }

        /// <summary>
        /// Empty until ProcessMessageTypes fills it; protection checks before then find no key.
        /// </summary>
        public IReadOnlyDictionary<int, string> ExistingMessageTypeKeys { get; set; } = new Dictionary<int, string>();

        public IReadOnlyDictionary<int, string> ExistingDataSourceTypeKeys { get; set; } = new Dictionary<int, string>();

        public EntityResult<CBaseType> BaseTypes
        {
            get => _baseTypes;
            set
            {
                _baseTypes = value;
                // ToDictionary throws ArgumentException if two remaining rows share a key under
                // the case-insensitive comparer.
                CachedBaseTypes = value.Existing.ToDictionary(x => x.EnumKey, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Ids of message types kept only because of protection; their stored versions are then
        /// protected too.
        /// </summary>
        public IReadOnlySet<int> ProtectedMessageTypeIds { get; private set; } = new HashSet<int>();

        public EntityResult<CMessageType> MessageTypes
        {
            get => _messageTypes;
            set
            {
                _messageTypes = value;
                CachedMessageTypes = value.Existing.ToDictionary(x => x.EnumKey, StringComparer.OrdinalIgnoreCase);
                ProtectedMessageTypeIds = value.Protected.Select(x => x.MessageTypeId).ToHashSet();
            }
        }

        public IReadOnlySet<int> ProtectedMessageVersionIds { get; private set; } = new HashSet<int>();

        public EntityResult<CMessageVersion> MessageVersions
        {
            get => _messageVersions;
            set
            {
                _messageVersions = value;
                // Keyed by (type id, version) with the case-insensitive tuple comparer, matching
                // how the message version step pairs rows.
                CachedMessageVersions = value.Existing.ToDictionary(x => (x.MessageTypeId, x.Version), CaseInsensitiveComparer.Instance);
                ProtectedMessageVersionIds = value.Protected.Select(x => x.MessageVersionId).ToHashSet();
            }
        }

        public IReadOnlySet<int> ProtectedDataSourceTypeIds { get; private set; } = new HashSet<int>();

        public EntityResult<CDataSourceType> DataSourceTypes
        {
            get => _dataSourceTypes;
            set
            {
                _dataSourceTypes = value;
                CachedDataSourceTypes = value.Existing.ToDictionary(x => x.EnumKey, StringComparer.OrdinalIgnoreCase);
                ProtectedDataSourceTypeIds = value.Protected.Select(x => x.DataSourceTypeId).ToHashSet();
            }
        }

        public IReadOnlySet<int> ProtectedDataSourceVersionIds { get; private set; } = new HashSet<int>();

        public EntityResult<CDataSourceVersion> DataSourceVersions
        {
            get => _dataSourceVersions;
            set
            {
                _dataSourceVersions = value;
                CachedDataSourceVersions = value.Existing.ToDictionary(x => (x.DataSourceTypeId, x.Version), CaseInsensitiveComparer.Instance);
                ProtectedDataSourceVersionIds = value.Protected.Select(x => x.DataSourceVersionId).ToHashSet();
            }
        }

        /// <summary>
        /// Set last and read by nothing in this class; it only completes the record of the update.
        /// </summary>
        public EntityResult<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions { get; set; }

        /// <summary>
        /// Each cache is null until its entity property is set, so reading one early throws
        /// NullReferenceException.
        /// </summary>
        public IReadOnlyDictionary<string, CBaseType> CachedBaseTypes { get; private set; }

        public IReadOnlyDictionary<string, CMessageType> CachedMessageTypes { get; private set; }

        public IReadOnlyDictionary<(int MessageTypeId, string Version), CMessageVersion> CachedMessageVersions { get; private set; }

        public IReadOnlyDictionary<string, CDataSourceType> CachedDataSourceTypes { get; private set; }

        public IReadOnlyDictionary<(int DataSourceTypeId, string Version), CDataSourceVersion> CachedDataSourceVersions { get; private set; }

        /// <summary>
        /// A stored version is kept if a failed provider alone owns it, if its parent type was kept
        /// this run, or if validation dropped it.
        /// </summary>
        public bool IsProtectedMessageVersion(CMessageVersion existing)
        {
            if (ProtectedRows.MessageVersionIds.Contains(existing.MessageVersionId) ||
                ProtectedMessageTypeIds.Contains(existing.MessageTypeId))
                return true;

            // Dropped by validation for configuration errors.
            return ExistingMessageTypeKeys.TryGetValue(existing.MessageTypeId, out var messageType)
                && Validation.DroppedMessageVersions.Contains((messageType, existing.Version));
        }

        public bool IsProtectedDataSourceVersion(CDataSourceVersion existing)
        {
            if (ProtectedRows.DataSourceVersionIds.Contains(existing.DataSourceVersionId) ||
                ProtectedDataSourceTypeIds.Contains(existing.DataSourceTypeId))
                return true;

            // Looks up the stored type key by id, since validation reports dropped versions as
            // (type key, version) pairs.
            return ExistingDataSourceTypeKeys.TryGetValue(existing.DataSourceTypeId, out var dataSourceType)
                && Validation.DroppedDataSourceVersions.Contains((dataSourceType, existing.Version));
        }

        /// <summary>
        /// A link is kept if either endpoint was kept by this run's protection or belongs to a
        /// failed provider, even when the endpoint itself is listed in the input.
        /// </summary>
        public bool IsProtectedLink(RDataSourceVersionMessageVersion existing)
        {
            return ProtectedDataSourceVersionIds.Contains(existing.DataSourceVersionId) ||
                ProtectedMessageVersionIds.Contains(existing.MessageVersionId) ||
                // Links of versions owned by failed providers are kept with them.
                ProtectedRows.DataSourceVersionIds.Contains(existing.DataSourceVersionId) ||
                ProtectedRows.MessageVersionIds.Contains(existing.MessageVersionId);
        }

        private EntityResult<CBaseType> _baseTypes = null!;
        private EntityResult<CMessageType> _messageTypes = null!;
        private EntityResult<CMessageVersion> _messageVersions = null!;
        private EntityResult<CDataSourceType> _dataSourceTypes = null!;
        private EntityResult<CDataSourceVersion> _dataSourceVersions = null!;
    }

    /// <summary>
    /// Ids of stored rows tied to failed providers, computed once before any writes.
    /// </summary>
    private sealed class ProtectedRows
    {
        // Empty sets: nothing is protected when no provider failed.
        public static readonly ProtectedRows None = new();

        public IReadOnlySet<int> ProviderIds { get; init; } = new HashSet<int>();
        public IReadOnlySet<int> DataSourceVersionIds { get; init; } = new HashSet<int>();
        public IReadOnlySet<int> MessageTypeIds { get; init; } = new HashSet<int>();
        public IReadOnlySet<int> MessageVersionIds { get; init; } = new HashSet<int>();
    }

    /// <summary>
    /// Pairs an id with a version string compared ignoring case: (5, "V1") equals (5, "v1").
    /// </summary>
    private sealed class CaseInsensitiveComparer : IEqualityComparer<(int Id, string Version)>
    {
        public static readonly CaseInsensitiveComparer Instance = new();

        public bool Equals((int Id, string Version) x, (int Id, string Version) y) =>
            x.Id == y.Id && string.Equals(x.Version, y.Version, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null Version hashes like an empty string, so null and "" share a hash code while still
        /// comparing unequal.
        /// </summary>
        public int GetHashCode((int Id, string Version) obj) =>
            HashCode.Combine(obj.Id, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Version ?? string.Empty));
    }
}
