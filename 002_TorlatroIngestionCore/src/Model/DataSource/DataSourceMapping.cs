/*
 * Defines reusable LINQ expression trees that project data-source entities and their link rows
 * into the view models used for ingestion, scheduling, webhooks and listings. Because each
 * projection is an Expression rather than a compiled delegate, it can be handed to a queryable
 * Select, and every navigation it reads (Tenant, Connection, DataSourceVersion, Store, Ingestions)
 * is walked inside that expression. Several projections call the private Deserialize helper to
 * turn stored JSON text into read-only dictionaries. The projections share no mutable state and
 * need no call order.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Torlatro.Ingestion.Core.Ingestion;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Model.DataSource;

public static class DataSourceMapping
{
    /// <summary>
    /// Builds the full runtime description of a data source. It pairs the source's own Settings and
    /// connection definition with the defaults from its version and its provider, so a consumer
    /// gets both sets side by side. A null Settings column is replaced with "{}" before it is
    /// parsed.
    /// </summary>
    public static Expression<Func<Meta.DataSource, IngestionDataSourceVm>> AsVM { get; } =
        dataItem => new IngestionDataSourceVm
        {
            DataSourceId = dataItem.DataSourceId,
            DataSourceStateId = dataItem.DataSourceStateId,
            TenantIdentifier = dataItem.Tenant.Identifier,
            DataSourceIdentifier = dataItem.Identifier,
            DataSourceName = dataItem.Name,
            ProviderKey = dataItem.DataSourceVersion.DataSourceType.CProvider.EnumKey,
            IngestionFormat = dataItem.IngestionFormat.EnumKey,
            Uuid = dataItem.Uuid,
            ConnectionOptions = Deserialize(dataItem.Connection.DefinitionJson),
            Settings = Deserialize(dataItem.Settings ?? "{}"),
            DefaultSettings = Deserialize(dataItem.DataSourceVersion.OptionsJson),
            DefaultConnectionOptions = Deserialize(dataItem.Connection.Provider.OptionsJson),
            TenantGuid = dataItem.Tenant.Uuid,
            RuntimeTypeId = dataItem.RuntimeTypeId,
            RestartRequestedAt = dataItem.RestartRequestedAt,
            WebhookUrl = dataItem.Tenant.WebhookUrl,
            WebhookBearerToken = dataItem.Tenant.WebhookToken
        };

    /// <summary>
    /// Maps one version-to-message-version link row into the query a run executes. ProcessingOrder
    /// is copied from the link row, so ordering belongs to that pairing rather than to the message
    /// version.
    /// </summary>
    public static readonly Expression<Func<RDataSourceVersionMessageVersion, IngestionQueryVm>> AsIngestionQueryVM =
        dataItem => new IngestionQueryVm
        {
            MessageVersionId = dataItem.CMessageVersion.MessageVersionId,
            MessageType = dataItem.CMessageVersion.CMessageType.EnumKey,
            ProcessingOrder = dataItem.ProcessingOrder,
            Query = dataItem.CMessageVersion.IngestionScript,
            OptionsString = dataItem.CMessageVersion.Options
        };

    /// <summary>
    /// Flattens a data-source-to-store link, so the store key and store type key need no separate
    /// lookup.
    /// </summary>
    public static readonly Expression<Func<RDataSourceStore, IngestionStoreVm>> AsIngestionStoreVM =
        dataItem => new IngestionStoreVm
        {
            DataSourceId = dataItem.DataSourceId,
            StoreId = dataItem.StoreId,
            StoreKey = dataItem.Store.StoreKey,
            StoreTypeKy = dataItem.Store.StoreType.EnumKey
        };

    public static readonly Expression<Func<Meta.DataSource, DataSourceVm>> AsDataSourceVM =
        dataItem => new DataSourceVm()
        {
            Description = dataItem.Description,
            Schedule = dataItem.Schedule,
            Connection = Deserialize(dataItem.Connection.DefinitionJson),
            Settings = Deserialize(dataItem.Settings ?? "{}"),
            DataSourceKey = dataItem.Name,
            DataSourceVersion = dataItem.DataSourceVersion.Version,
            RegisteredAt = dataItem.RegisteredAt,
            SourceUuid = dataItem.Uuid,
            TenantId = dataItem.TenantId,
            TenantUuid = dataItem.Tenant.Uuid,
            DataSourceId = dataItem.DataSourceId,
            DataSourceStateId = dataItem.DataSourceStateId,
            DataSourceTypeKey = dataItem.DataSourceVersion.DataSourceType.EnumKey,
            DataSourceVersionId = dataItem.DataSourceVersionId,
            RestartRequestedAt = dataItem.RestartRequestedAt,
            RestartRequestedBy = dataItem.RestartRequestedBy
        };
        
    public static readonly Expression<Func<Meta.DataSource, SimpleDataSourceVm>> AsSimpleDataSourceVM =
        dataItem => new SimpleDataSourceVm
        {
            DataSourceId = dataItem.DataSourceId,
            Guid = dataItem.Uuid,
            TenantGuid = dataItem.Tenant.Uuid,
            TenantId = dataItem.TenantId,
            IngestionFormatId = dataItem.IngestionFormatId,
            WorkerId = dataItem.WorkerId,
            RuntimeTypeId = dataItem.RuntimeTypeId,
            RestartRequestedAt = dataItem.RestartRequestedAt

        };

    /// <summary>
    /// LastRunCreatedAt takes the ingestion with the highest IngestionId, not the latest CreatedAt.
    /// The cast to DateTime? makes a source with no ingestions yield null instead of
    /// DateTime.MinValue. The connection type and state ids are turned into their SmartEnum values
    /// with FromValue.
    /// </summary>
    public static readonly Expression<Func<Meta.DataSource, SchedulingDataSourceVm>> AsSchedulingVM =
        dataItem => new SchedulingDataSourceVm
        {
            Uuid = dataItem.Uuid,
            Identifier = dataItem.Identifier,
            Name = dataItem.Name,
            ConnectionTypeEnum = SmartEnum<ConnectionTypeEnum, int>.FromValue(dataItem.Connection.ConnectionType.ConnectionTypeId),
            Schedule = dataItem.Schedule,
            DataSourceStateEnum = SmartEnum<DataSourceStateEnum, int>.FromValue(dataItem.DataSourceStateId),
            LastRunCreatedAt = dataItem.Ingestions
                .OrderByDescending(i => i.IngestionId)
                .Select(i => (DateTime?)i.CreatedAt)
                .FirstOrDefault(),
        };

    /// <summary>
    /// Carries only the identity and the tenant webhook target, including the bearer token, so a
    /// caller can send a notification without loading the whole runtime view.
    /// </summary>
    public static readonly Expression<Func<Meta.DataSource, IngestionDataSourceWebhookVm>> AsWebhookVM =
        dataItem => new IngestionDataSourceWebhookVm
        {
            DataSourceIdentifier = dataItem.Identifier,
            DataSourceName = dataItem.Name,
            Uuid = dataItem.Uuid,
            TenantId = dataItem.TenantId,
            TenantGuid = dataItem.Tenant.Uuid,
            WebhookUrl = dataItem.Tenant.WebhookUrl,
            WebhookBearerToken = dataItem.Tenant.WebhookToken
        };


    /// <summary>
    /// Turns stored JSON text into a read-only string-keyed dictionary. Newtonsoft yields long for
    /// JSON integers and token objects for nested values, so {"a":1} maps "a" to 1L.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Deserialize(string? value)
    {
        // A null column becomes an empty mutable Dictionary.
        if (value == null)
        {
            return new Dictionary<string, object?>();
        }

        // The JSON literal "null" deserializes to null, and the ?? turns that into the shared
        // empty read-only dictionary, so the result is never null.
        return JsonConvert.DeserializeObject<IReadOnlyDictionary<string, object?>>(value)
            ?? ReadOnlyDictionary<string, object?>.Empty;
    }
}
