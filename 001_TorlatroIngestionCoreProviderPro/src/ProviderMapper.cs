using System.Runtime.Serialization;
using Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow;
using Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;
using Torlatro.Ingestion.Core.Provider.Providers.Clickhouse;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;
using Torlatro.Ingestion.Core.Provider.Providers.Csv;
using Torlatro.Ingestion.Core.Provider.Providers.Databricks;
using Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Providers.Elasticsearch;
using Torlatro.Ingestion.Core.Provider.Providers.GraphNeo4j;
using Torlatro.Ingestion.Core.Provider.Providers.Hive;
using Torlatro.Ingestion.Core.Provider.Providers.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Keboola;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase;
using Torlatro.Ingestion.Core.Provider.Providers.Milvus;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;
using Torlatro.Ingestion.Core.Provider.Providers.OpenApi;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw;
using Torlatro.Ingestion.Core.Provider.Providers.Soda;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;
using Torlatro.Ingestion.Core.Provider.Providers.Visehub;
using Torlatro.Ingestion.Core.Provider.Providers.Xml;
using Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;
using Torlatro.Ingestion.Shared;
using MongoConnectionOptions = Torlatro.Ingestion.Core.Provider.Providers.MongoDb.MongoDbConnectionOptions;
using MongoProvider = Torlatro.Ingestion.Core.Provider.Providers.MongoDb.MongoDbProvider;
using MongoSettings = Torlatro.Ingestion.Core.Provider.Providers.MongoDb.MongoDbSettings;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers;

/// <summary>
/// Provides methods for deserializing provider connection options and retrieving the connection options type based on
/// provider key. Requires provider keys to correspond to supported providers; throws exceptions for unsupported keys or
/// invalid serialized options.
/// </summary>
public static class ProviderMapper
{
    /// <summary>
    /// Gets the connection options type for the specified provider key, and deserializes provided serialized options.
    /// </summary>
    /// <param name="providerKey">The key identifying the provider whose options type is to be retrieved. Cannot be null or empty.</param>
    /// <param name="options">The JSON string representing the connection options to deserialize.</param>
    /// <returns>The <see cref="ConnectionOptionsBase"/> type associated with the specified provider key.</returns>
    /// <exception cref="ArgumentException">Thrown when the specified provider key does not exist in the provider mapper.</exception>
    /// <exception cref="SerializationException">Thrown if the options cannot be deserialized to the provider's options type.</exception>
    public static ConnectionOptionsBase GetOptions(string providerKey, string options)
    {
        // An unknown key throws here, while GetProviderType and GetSettingsType return null for
        // the same key. Callers must handle the two outcomes differently.
        if (Map.TryGetValue(providerKey, out var mapping))
        {
            // The options type comes only from the registration, so the JSON carries no type
            // information of its own. The same JSON string yields different objects under keys
            // that map to different options types.
            return GetOptions(options, mapping.OptionsType);
        }

        // A null providerKey never reaches this message, because the dictionary lookup throws
        // ArgumentNullException first.
        throw new ArgumentException($"Provider {providerKey} does not exists in ProviderMapper");
    }

    /// <summary>
    /// Returns the .NET type associated with the specified provider key.
    /// </summary>
    /// <param name="providerKey">The key identifying the provider whose type to retrieve. Must not be null.</param>
    /// <returns>The <see cref="Type"/> associated with the specified provider key, or null if no provider is registered for
    /// the given key.</returns>
    public static Type? GetProviderType(string providerKey) => Map.TryGetValue(providerKey, out var mapping)
        ? mapping.ProviderType
        : null;

    /// <summary>
    /// Gets the settings type associated with the specified provider key.
    /// </summary>
    /// <param name="providerKey">The key identifying the provider to retrieve the settings type for. Cannot be null.</param>
    /// <returns>The <see cref="Type"/> representing the settings class for the specified provider, or null if the provider key
    /// is not found.</returns>
    public static Type? GetSettingsType(string providerKey) => Map.TryGetValue(providerKey, out var mapping)
        ? mapping.SettingsType
        : null;

    /// <summary>
    /// Deserializes the specified string into an instance of the provided connection options type inherited from <see cref="ConnectionOptionsBase"/>.
    /// </summary>
    /// <param name="options">The JSON string representing the options to deserialize.</param>
    /// <param name="optionsType">The type to which the options should be deserialized inherited from <see cref="ConnectionOptionsBase"/>.</param>
    /// <returns>An instance of the specified connection options type populated with the deserialized data.</returns>
    /// <exception cref="InvalidCastException">Thrown when the deserialized object cannot be converted to <see cref="ConnectionOptionsBase"/>.</exception>
    /// <exception cref="SerializationException">Thrown if the options cannot be deserialized to the specified type.</exception>
    private static ConnectionOptionsBase GetOptions(string options, Type optionsType)
    {
        // DeserializeObject returns null when the JSON is the literal "null" or holds no content,
        // so it is turned into a SerializationException here rather than failing later at the
        // cast. Malformed JSON is not caught and surfaces as Newtonsoft's own JsonException, not a
        // SerializationException.
        var result = JsonConvert.DeserializeObject(options, optionsType) ??
                     throw new SerializationException($"Options cannot be deserialized to type {optionsType.Name}");
        // Overrides are applied after deserialization so that they win over any value stored in
        // the JSON. Only options types that implement IHasOptionalSettings take part, and the
        // others are returned exactly as deserialized.
        if (result is Common.IHasOptionalSettings hasOptional)
        {
            Common.OptionalSettingsOverrideHelper.ApplyOverrides(hasOptional);
        }

        // The cast relies on every OptionsType in Map deriving from ConnectionOptionsBase.
        // Mapping.Create does not constrain its type parameters, so a registration that breaks
        // this compiles and only fails here with an InvalidCastException.
        return (ConnectionOptionsBase)result;
    }

    /// <summary>
    /// Keys are looked up without regard to case, so "CORE_CSV" and "core_csv" resolve to the same
    /// entry. Two keys that differ only in case would collide, and the collection initializer calls
    /// Add, so a duplicate throws while the static class is being initialized. That makes every
    /// member of ProviderMapper unusable. Several keys share one options or settings type, for
    /// example core_sql_server, core_ssrs and core_azure_sql, so a type never identifies a single
    /// provider. core_databricks and core_databricks_v2 are separate entries with separate types,
    /// and stored settings under one key are not read with the other's types.
    /// </summary>
    private static readonly CaseInsensitiveDictionary<Mapping> Map = new()
    {
        { "core_confluent_kafka", Mapping.Create<ConfluentKafkaProvider, ConfluentKafkaConnectionOptions, ConfluentKafkaSettings>() },
        { "core_apache_kafka", Mapping.Create<KafkaProvider, KafkaConnectionOptions, KafkaSettings>() },
        { "core_sql_server", Mapping.Create<MsSqlProvider, MsSqlProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_ssrs", Mapping.Create<MsSqlSsrsProvider, MsSqlProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_azure_sql", Mapping.Create<AzureSqlProvider, MsSqlProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_snowflake", Mapping.Create<SnowflakeSqlProvider, SnowflakeProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_teradata", Mapping.Create<TeradataSqlProvider, TeradataSqlProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_postgresql", Mapping.Create<PostgreSqlProvider, PostgreSqlProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_oracle", Mapping.Create<OracleSqlProvider, OracleProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_mysql", Mapping.Create<MySqlProvider, MySqlProviderProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_power_bi", Mapping.Create<PowerBiApiProvider, PowerBiProviderConnectionOptions, PowerBiSettings>() },
        { "core_microsoft_fabric", Mapping.Create<MicrosoftFabricProvider, MicrosoftFabricConnectionOptions, MicrosoftFabricSettings>() },
        { "core_amazon_redshift", Mapping.Create<AmazonRedshiftSqlProvider, AmazonRedshiftConnectionOptions, DatabaseProviderSettings>() },
        { "core_tableau", Mapping.Create<TableauProvider, TableauConnectionOptions, TableauProviderSettings>() },
        { "core_dbt", Mapping.Create<DbtProvider, DbtConnectionOptions, DbtProviderSettings>() },
        { "core_databricks_v2", Mapping.Create<DatabricksProvider, DatabricksConnectionOptions, DatabricksSettings>() },
        { "core_databricks", Mapping.Create<DatabricksOldProvider, DatabricksOldConnectionOptions, DatabricksOldProviderSettings>() },
        { "core_keboola", Mapping.Create<KeboolaProvider, KeboolaConnectionOptions, KeboolaProviderSettings>() },
        { "core_airflow", Mapping.Create<AirflowProvider, AirflowConnectionOptions, AirflowSettings>() },
        { "core_visehub_dmw", Mapping.Create<VisehubProvider, VisehubConnectionOptions, VisehubSettings>() },
        { "core_google_bigquery", Mapping.Create<GoogleBigQueryProvider, GoogleBigQueryProviderConnectionOptions, GoogleBigQueryProviderSettings>() },
        { "core_sap_hana", Mapping.Create<SapHanaProvider, SapHanaProviderConnectionOptions, SapHanaProviderSettings>() },
        { "core_sap_bw", Mapping.Create<SapBwProvider, SapBwConnectionOptions, SapBwSettings>() },
        { "core_qlik", Mapping.Create<QlikProvider, QlikConnectionOptions, QlikProviderSettings>() },
        { "core_qlik_sense_enterprise", Mapping.Create<QlikSenseOnPremProvider, QlikSenseOnPremConnectionOptions, QlikSenseOnPremSettings>() },
        { "core_openapi", Mapping.Create<OpenApiProvider, OpenApiConnectionOptions, OpenApiProviderSettings>() },
        { "core_mongodb", Mapping.Create<MongoProvider, MongoConnectionOptions, MongoSettings>() },
        { "core_neo4j", Mapping.Create<Neo4JProvider, Neo4JProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_clickhouse", Mapping.Create<ClickhouseProvider, ClickhouseProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_mariadb", Mapping.Create<MariaDbProvider, MariaDbProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_vertica", Mapping.Create<VerticaProvider, VerticaProviderConnectionOptions, DatabaseProviderSettings>() },
        { "core_elasticsearch", Mapping.Create<ElasticsearchProvider, ElasticsearchConnectionOptions, DatabaseProviderSettings>() },
        { "core_json", Mapping.Create<JsonProvider, JsonConnectionOptions, JsonProviderSettings>() },
        { "core_csv", Mapping.Create<CsvProvider, CsvConnectionOptions, CsvProviderSettings>() },
        { "core_xml", Mapping.Create<XmlProvider, XmlConnectionOptions, XmlProviderSettings>() },
        { "core_metabase", Mapping.Create<MetabaseProvider, MetabaseConnectionOptions, MetabaseSettings>() },
        { "core_apache_hive", Mapping.Create<HiveProvider, HiveConnectionOptions, HiveSettings>() },
        { "core_soda", Mapping.Create<SodaProvider, SodaConnectionOptions, SodaSettings>() },
        { "core_milvus", Mapping.Create<MilvusProvider, MilvusConnectionOptions, MilvusSettings>() },
        { "core_amazon_s3", Mapping.Create<AmazonS3Provider, AmazonS3ConnectionOptions, AmazonS3Settings>() },
        { "core_ssas_tabular", Mapping.Create<SsasTabularProvider, SsasTabularConnectionOptions, SsasTabularSettings>() },
        { "core_microsoft_entra", Mapping.Create<MicrosoftEntraProvider, MicrosoftEntraConnectionOptions, MicrosoftEntraSettings>() },
        { "core_azure_data_factory", Mapping.Create<AzureDataFactoryProvider, AzureDataFactoryConnectionOptions, AzureDataFactorySettings>() },
    };

    /// <summary>
    /// Represents the types used for a provider, its options, and its settings.
    /// </summary>
    public sealed record Mapping(Type ProviderType, Type OptionsType, Type SettingsType)
    {
        /// <summary>
        /// Creates a new <see cref="Mapping"/> instance, associating the specified provider, options, and settings types.
        /// </summary>
        /// <typeparam name="TProvider">The provider implementation.</typeparam>
        /// <typeparam name="TOptions">The <see cref="ConnectionOptionsBase"/> implementation.</typeparam>
        /// <typeparam name="TSettings">The provider settings implementation.</typeparam>
        public static Mapping Create<TProvider, TOptions, TSettings>() => new(typeof(TProvider), typeof(TOptions), typeof(TSettings));
    }
}
