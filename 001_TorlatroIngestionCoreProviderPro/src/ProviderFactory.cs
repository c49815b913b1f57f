/*
 * Builds connector providers from per-connection dictionaries of options and settings. Each public
 * entry point first merges a defaults dictionary with a connection-specific one through
 * JsonUtility.Merge. It then decrypts, through the injected cipher, the fields named in the
 * EncryptedFields entry and serializes the result to one JSON string. Create passes that string,
 * together with separately merged and serialized settings, to a switch on the lower-cased provider
 * key. The chosen branch deserializes both strings into the provider's own option and settings
 * types and constructs the provider through ActivatorUtilities. GetSecretValues and GetOptions
 * repeat the merge and decrypt steps but stop before any provider is built.
 */
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;
using Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Clickhouse;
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
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;
using Torlatro.Ingestion.Core.Provider.Providers.Milvus;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;
using Torlatro.Ingestion.Core.Provider.Providers.MongoDb;
using Torlatro.Ingestion.Core.Provider.Providers.OpenApi;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;
using Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw;
using Torlatro.Ingestion.Core.Provider.Providers.Soda;
using Torlatro.Ingestion.Core.Provider.Providers.SsasTabular;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Visehub;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Core.Provider.Providers.Xml;
using Torlatro.Ingestion.Core.Provider.Providers.Airflow;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Helpers;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Torlatro.Ingestion.Core.Provider.Providers
{
    public sealed partial class ProviderFactory
    {
        /// <summary>
        /// Passed to ActivatorUtilities, so any provider constructor parameter not supplied
        /// explicitly by a builder is resolved from this container.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Used only by DecryptAndSerialize, so option types are always deserialized from JSON in
        /// which the listed fields are already plaintext.
        /// </summary>
        private readonly ITenantCredentialCipher _cipher;
        /// <summary>
        /// Name of the entry whose value lists the fields to decrypt; nothing removes this entry,
        /// so it is still present in the serialized options JSON.
        /// </summary>
        private const string EncryptedFieldsKey = "EncryptedFields";

        public ProviderFactory(IServiceProvider serviceProvider, ITenantCredentialCipher cipher)
        {
            _serviceProvider = serviceProvider;
            _cipher = cipher;
        }

        /// <summary>
        /// Creates the provider identified by <paramref name="providerKey"/>, decrypting the encrypted
        /// credential fields in <paramref name="options"/> into plaintext first.
        /// </summary>
        public T CreateProvider<T>(string providerKey, ProviderOptions options)
        {
            // The cast throws InvalidCastException when the provider built for the key cannot be
            // cast to T; prefixAware keeps its default of false, so every listed string field is
            // sent to the cipher.
            return (T)Create(providerKey, options);
        }

        /// <summary>
        /// Merging comes before decryption so that an encrypted field supplied only by the defaults
        /// is decrypted as well, and decryption comes before construction so option types receive
        /// plaintext. Only options are decrypted here; settings are merged and serialized unchanged
        /// inside CreateFromDecryptedOptions.
        /// </summary>
        public IProvider Create(string providerKey, ProviderOptions options, bool prefixAware = false)
        {
            var mergedOptions = Merge(options.DefaultOptionsProperties, options.OptionsProperties);
            var providerOptions = DecryptAndSerialize(mergedOptions, prefixAware);
            return CreateFromDecryptedOptions(providerKey, providerOptions, options);
        }

        /// <summary>
        /// Returns the decrypted, plaintext secret values of this connection, taken from the same merged and
        /// decrypted data the connector itself is built from, so they can be masked in the run log.
        /// </summary>
        public IReadOnlyCollection<string> GetSecretValues(ProviderOptions options, bool prefixAware = false)
        {
            var mergedOptions = Merge(options.DefaultOptionsProperties, options.OptionsProperties);
            // Callers should pass the same prefixAware value as the matching Create call, so the
            // values collected for masking come from the same decryption rule the connector was
            // built with.
            return SecretTextMasker.SecretsIn(DecryptAndSerialize(mergedOptions, prefixAware));
        }

        /// <summary>
        /// Returns the provider's connection options (decrypted) without constructing the full provider.
        /// </summary>
        public ConnectionOptionsBase GetOptions(string providerKey,
            IReadOnlyDictionary<string, object?> options,
            IReadOnlyDictionary<string, object?> defaultOptions)
        {
            // prefixAware is not a parameter here, so its default of false applies and every
            // listed string field is passed to the cipher.
            var mergedOptions = Merge(defaultOptions, options);
            var providerOptions = DecryptAndSerialize(mergedOptions);
            // Only the connection options are produced; no settings are merged and no provider is
            // constructed.
            return ProviderMapper.GetOptions(providerKey, providerOptions);
        }

        /// <summary>
        /// Decrypts the fields listed in the dictionary's <c>EncryptedFields</c> array in place (each via
        /// <see cref="ITenantCredentialCipher.Decrypt"/>), then serializes the dictionary to the connector's
        /// JSON options string. Fields missing from the dictionary or whose value is not a string are skipped.
        ///
        /// <para>When <paramref name="prefixAware"/> is <c>true</c>, only values recognized as encrypted
        /// are decrypted; plaintext values pass through unchanged.</para>
        /// </summary>
        private string DecryptAndSerialize(CaseInsensitiveDictionary<object?> dictionary, bool prefixAware = false)
        {
            // An EncryptedFields entry that is absent or null means nothing is decrypted, and the
            // dictionary is serialized exactly as merged.
            var encryptedFieldsValue = dictionary.GetValueOrDefault(EncryptedFieldsKey);
            if (encryptedFieldsValue is null)
            {
                return JsonConvert.SerializeObject(dictionary);
            }

            // Only a JArray value yields field names; a value of any other type falls back to an
            // empty JArray, so the loop runs zero times. For example, the array
            // ["password","apiKey"] gives the two names "password" and "apiKey".
            var encryptedFieldNames = (encryptedFieldsValue as JArray ?? new JArray())
                .ToObject<List<string>>() ?? new List<string>();

            foreach (var fieldName in encryptedFieldNames)
            {
                // A listed name with no matching entry is skipped rather than treated as an error,
                // so the same list can name fields that only some connections carry.
                if (!dictionary.TryGetValue(fieldName, out var value))
                {
                    continue;
                }

                // Values that are not strings, such as null, numbers or nested objects, are left
                // exactly as they are.
                if (value is string encryptedText)
                {
                    // For example, with prefixAware true and a stored value of "secret" that
                    // IsEncryptedValue does not recognize, the value stays "secret". With
                    // prefixAware false the same value would be handed to Decrypt.
                    if (!prefixAware || TenantCredentialCrypto.IsEncryptedValue(encryptedText))
                    {
                        // The plaintext overwrites the entry in the same dictionary, so the
                        // serialized JSON below carries it. An exception thrown by Decrypt is not
                        // caught and aborts the whole call.
                        dictionary[fieldName] = _cipher.Decrypt(encryptedText);
                    }
                }
            }

            // Serialization happens only after the loop has finished, so every decrypted field
            // appears in this single JSON string.
            return JsonConvert.SerializeObject(dictionary);
        }

        private IProvider CreateFromDecryptedOptions(string providerKey, string providerOptions, ProviderOptions options)
        {
            // Settings go through the same merge as options but never through decryption, so any
            // secret stored in settings reaches the provider as stored.
            var settings = Merge(options.DefaultSettingsProperties, options.SettingsProperties);
            var providerSettings = JsonConvert.SerializeObject(settings);

            IProvider provider;

            // The key is lower-cased before matching, so "Core_Sql_Server" selects the same branch
            // as "core_sql_server".
            switch (providerKey.ToLower())
            {
                case "core_sql_server":
                    // Keys built through the generic InternalCreateProvider name the provider,
                    // options and settings types as type arguments; the other keys use the
                    // dedicated Create* builders further down.
                    provider = InternalCreateProvider<MsSqlProvider, MsSqlProviderConnectionOptions,
                        DatabaseProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_ssrs":
                    // Uses the same options and settings types as core_sql_server but constructs a
                    // different provider type.
                    provider = InternalCreateProvider<MsSqlSsrsProvider, MsSqlProviderConnectionOptions,
                        DatabaseProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_azure_sql":
                    // Also deserializes MsSqlProviderConnectionOptions, so an options dictionary
                    // for core_sql_server fits this key as well.
                    provider = CreateAzureSqlProvider(providerOptions, providerSettings);
                    break;

                case "core_snowflake":
                    provider = CreateSnowflakeProvider(providerOptions, providerSettings);
                    break;

                case "core_teradata":
                    provider = CreateTeradataProvider(providerOptions, providerSettings);
                    break;

                case "core_postgresql":
                    provider = CreatePostgreSqlProvider(providerOptions, providerSettings);
                    break;

                case "core_oracle":
                    provider = CreateOracleSqlProvider(providerOptions, providerSettings);
                    break;

                case "core_mysql":
                    provider = CreateMySqlProvider(providerOptions, providerSettings);
                    break;

                case "core_power_bi":
                    // Branches that pass options.IngestionLogger hand it to the provider
                    // constructor as an explicit argument; the remaining branches pass no logger.
                    provider = CreatePowerBiProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_microsoft_fabric":
                    provider = CreateMicrosoftFabricProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_amazon_redshift":
                    provider = CreateAmazonRedshiftSqlProvider(providerOptions, providerSettings);
                    break;

                case "core_tableau":
                    provider = CreateTableauProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_dbt":
                    provider = CreateDbtProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_databricks_v2":
                    // core_databricks_v2 and core_databricks are separate keys, and each builds
                    // its own provider, options and settings types.
                    provider = CreateDatabricksProvider(providerOptions, providerSettings);
                    break;

                case "core_databricks":
                    provider = CreateDatabricksOldProvider(providerOptions, providerSettings);
                    break;

                case "core_keboola":
                    provider = InternalCreateProvider<KeboolaProvider, KeboolaConnectionOptions, KeboolaProviderSettings>(
                        providerOptions, providerSettings);
                    break;
                
                case "core_airflow":
                    provider = InternalCreateProvider<AirflowProvider, AirflowConnectionOptions, AirflowSettings>(providerOptions, providerSettings);
                    break;

                case "core_soda":
                    // The overload with a third argument forwards the ingestion logger; compare
                    // core_airflow just above, which passes none.
                    provider = InternalCreateProvider<SodaProvider, SodaConnectionOptions, SodaSettings>(providerOptions, providerSettings, options.IngestionLogger);
                    break;
                
                case "core_visehub_dmw":
                    provider = InternalCreateProvider<VisehubProvider, VisehubConnectionOptions, VisehubSettings>(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_milvus":
                    provider = InternalCreateProvider<MilvusProvider, MilvusConnectionOptions, MilvusSettings>(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_google_bigquery":
                    provider = CreateGoogleBigQueryProvider(providerOptions, providerSettings);
                    break;

                case "core_sap_hana":
                    provider = CreateSapHanaProvider(providerOptions, providerSettings);
                    break;

                case "core_sap_bw":
                    provider = CreateSapBwProvider(providerOptions, providerSettings);
                    break;

                case "core_confluent_kafka":
                    provider = CreateConfluentKafkaProvider(providerOptions, providerSettings);
                    break;

                case "core_apache_kafka":
                    provider = CreateApacheKafkaProvider(providerOptions, providerSettings);
                    break;

                case "core_apache_hive":
                    provider = CreateHiveProvider(providerOptions, providerSettings);
                    break;

                case "core_qlik":
                    provider = CreateQlikProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_qlik_sense_enterprise":
                    provider = CreateQlikOnPremProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_mongodb":
                    provider = CreateMongoDbProvider(providerOptions, providerSettings);
                    break;

                case "core_metabase":
                    provider = CreateMetabaseProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_amazon_s3":
                    provider = CreateAmazonS3Provider(providerOptions, providerSettings);
                    break;

                case "core_ssas_tabular":
                    provider = CreateSsasTabularProvider(providerOptions, providerSettings);
                    break;

                case "core_microsoft_entra":
                    provider = CreateMicrosoftEntraProvider(providerOptions, providerSettings);
                    break;

                case "core_azure_data_factory":
                    provider = InternalCreateProvider<AzureDataFactoryProvider, AzureDataFactoryConnectionOptions,
                        AzureDataFactorySettings>(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_openapi":
                    provider = CreateOpenApiProvider(providerOptions, providerSettings, options.IngestionLogger);
                    break;

                case "core_neo4j":
                    provider = InternalCreateProvider<Neo4JProvider, Neo4JProviderConnectionOptions, DatabaseProviderSettings>
                        (providerOptions, providerSettings);
                    break;

                case "core_clickhouse":
                    provider = InternalCreateProvider<ClickhouseProvider, ClickhouseProviderConnectionOptions,
                        DatabaseProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_mariadb":
                    provider = InternalCreateProvider<MariaDbProvider, MariaDbProviderConnectionOptions, DatabaseProviderSettings>
                        (providerOptions, providerSettings);
                    break;

                case "core_vertica":
                    provider = InternalCreateProvider<VerticaProvider, VerticaProviderConnectionOptions,
                        DatabaseProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_elasticsearch":
                    provider = InternalCreateProvider<ElasticsearchProvider, ElasticsearchConnectionOptions,
                        DatabaseProviderSettings>(providerOptions, providerSettings);
                    break;
                
                // -- FILE --
                case "core_csv":
                    provider = InternalCreateProvider<CsvProvider, CsvConnectionOptions,
                        CsvProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_json":
                    provider = InternalCreateProvider<JsonProvider, JsonConnectionOptions,
                        JsonProviderSettings>(providerOptions, providerSettings);
                    break;

                case "core_xml":
                    provider = InternalCreateProvider<XmlProvider, XmlConnectionOptions,
                        XmlProviderSettings>(providerOptions, providerSettings);
                    break;

                default:
                    // The message carries the key as supplied by the caller, before it was
                    // lower-cased for matching.
                    throw new ArgumentException($"Provider key {providerKey} is unknown", nameof(providerKey));
            }

            return provider;
        }

        private static CaseInsensitiveDictionary<object?> Merge(
            IReadOnlyDictionary<string, object?> first, IReadOnlyDictionary<string, object?> second)
        {
            // The defaults dictionary is passed first and the connection's own dictionary second;
            // which value wins for a shared key is decided by JsonUtility.Merge.
            return JsonUtility.Merge(first, second);
        }
        
        private MsSqlProvider CreateSqlServerProvider(string options, string settings)
        {
            // Each Create* builder follows the same steps: deserialize the options (GetOptions
            // throws if that yields null), deserialize the settings, and use a default settings
            // object when the settings come back null.
            var providerOptions = GetOptions<MsSqlProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);

            // ActivatorUtilities matches the explicitly supplied options and settings objects to
            // constructor parameters by type and resolves every other parameter from
            // _serviceProvider.
            return ActivatorUtilities.CreateInstance<MsSqlProvider>(_serviceProvider, providerOptions, providerSettings ?? DatabaseProviderSettings.Default);
        }
        
        private PostgreSqlProvider CreatePostgreSqlProvider(string options, string settings)
        {
            var providerOptions = GetOptions<PostgreSqlProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);
            
            // The ?? keeps the provider from receiving null settings:
            // DatabaseProviderSettings.Default is used whenever GetSettings returns null.
            return ActivatorUtilities.CreateInstance<PostgreSqlProvider>(_serviceProvider, providerOptions,
                providerSettings ?? DatabaseProviderSettings.Default);
        }

        private OracleSqlProvider CreateOracleSqlProvider(string options, string settings)
        {
            var providerOptions = GetOptions<OracleProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);
            
            return ActivatorUtilities.CreateInstance<OracleSqlProvider>(_serviceProvider, providerOptions,
                providerSettings ?? DatabaseProviderSettings.Default);
        }

        private MySqlProvider CreateMySqlProvider(string options, string settings)
        {
            var providerOptions = GetOptions<MySqlProviderProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);
            
            return ActivatorUtilities.CreateInstance<MySqlProvider>(_serviceProvider, providerOptions,
                providerSettings ?? DatabaseProviderSettings.Default);
        }

        private GoogleBigQueryProvider CreateGoogleBigQueryProvider(string options, string settings)
        {
            var providerOptions = GetOptions<GoogleBigQueryProviderConnectionOptions>(options);
            var providerSettings = GetSettings<GoogleBigQueryProviderSettings>(settings);
            
            // This builder and the ones below use settings types specific to each provider, each
            // with its own Default fallback, instead of DatabaseProviderSettings.
            return ActivatorUtilities.CreateInstance<GoogleBigQueryProvider>(_serviceProvider, providerOptions,
                providerSettings ?? GoogleBigQueryProviderSettings.Default);
        }

        private SapHanaProvider CreateSapHanaProvider(string options, string settings)
        {
            var providerOptions = GetOptions<SapHanaProviderConnectionOptions>(options);
            var providerSettings = GetSettings<SapHanaProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<SapHanaProvider>(_serviceProvider, providerOptions,
                providerSettings ?? SapHanaProviderSettings.Default);
        }

        private SapBwProvider CreateSapBwProvider(string options, string settings)
        {
            var providerOptions = GetOptions<SapBwConnectionOptions>(options);
            var providerSettings = GetSettings<SapBwSettings>(settings);

            return ActivatorUtilities.CreateInstance<SapBwProvider>(_serviceProvider, providerOptions,
                providerSettings ?? SapBwSettings.Default);
        }

        private AzureSqlProvider CreateAzureSqlProvider(string options, string settings)
        {
            // Deserializes the same options type as the core_sql_server path; only the constructed
            // provider type differs.
            var providerOptions = GetOptions<MsSqlProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<AzureSqlProvider>(_serviceProvider, providerOptions, providerSettings ?? DatabaseProviderSettings.Default);
        }

        private SnowflakeSqlProvider CreateSnowflakeProvider(string options, string settings)
        {
            var providerOptions = GetOptions<SnowflakeProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<SnowflakeSqlProvider>(_serviceProvider, providerOptions, providerSettings ?? DatabaseProviderSettings.Default);
        }

        private TeradataSqlProvider CreateTeradataProvider(string options, string settings)
        {
            var providerOptions = GetOptions<TeradataSqlProviderConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<TeradataSqlProvider>(_serviceProvider, providerOptions, providerSettings ?? DatabaseProviderSettings.Default);
        }
        
        private AmazonRedshiftSqlProvider CreateAmazonRedshiftSqlProvider(string options, string settings)
        {
            var providerOptions = GetOptions<AmazonRedshiftConnectionOptions>(options);
            var providerSettings = GetSettings<DatabaseProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<AmazonRedshiftSqlProvider>(_serviceProvider, providerOptions, providerSettings ?? DatabaseProviderSettings.Default);
        }

        private PowerBiApiProvider CreatePowerBiProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<PowerBiProviderConnectionOptions>(options);
            var providerSettings = GetSettings<PowerBiSettings>(settings);

            // The logger is an explicit constructor argument, supplied by the caller through
            // options.IngestionLogger rather than resolved from the container.
            return ActivatorUtilities.CreateInstance<PowerBiApiProvider>(_serviceProvider, providerOptions,
                providerSettings ?? PowerBiSettings.Default, logger);
        }

        private MicrosoftFabricProvider CreateMicrosoftFabricProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<MicrosoftFabricConnectionOptions>(options);
            var providerSettings = GetSettings<MicrosoftFabricSettings>(settings);

            return ActivatorUtilities.CreateInstance<MicrosoftFabricProvider>(_serviceProvider, providerOptions,
                providerSettings ?? MicrosoftFabricSettings.Default, logger);
        }

        private ConfluentKafkaProvider CreateConfluentKafkaProvider(string options, string settings)
        {
            var providerOptions = GetOptions<ConfluentKafkaConnectionOptions>(options);
            var providerSettings = GetSettings<ConfluentKafkaSettings>(settings);

            return ActivatorUtilities.CreateInstance<ConfluentKafkaProvider>(_serviceProvider, providerOptions,
                providerSettings ?? ConfluentKafkaSettings.Default);
        }

        private KafkaProvider CreateApacheKafkaProvider(string options, string settings)
        {
            var providerOptions = GetOptions<KafkaConnectionOptions>(options);
            var providerSettings = GetSettings<KafkaSettings>(settings);

            return ActivatorUtilities.CreateInstance<KafkaProvider>(_serviceProvider, providerOptions,
                providerSettings ?? KafkaSettings.Default);
        }

        private MongoDbProvider CreateMongoDbProvider(string options, string settings)
        {
            var providerOptions = GetOptions<MongoDbConnectionOptions>(options);
            var providerSettings = GetSettings<MongoDbSettings>(settings);

            return ActivatorUtilities.CreateInstance<MongoDbProvider>(_serviceProvider, providerOptions,
                providerSettings ?? MongoDbSettings.Default);
        }

        private HiveProvider CreateHiveProvider(string options, string settings)
        {
            var providerOptions = GetOptions<HiveConnectionOptions>(options);
            var providerSettings = GetSettings<HiveSettings>(settings);

            return ActivatorUtilities.CreateInstance<HiveProvider>(_serviceProvider, providerOptions,
                providerSettings ?? HiveSettings.Default);
        }

        private MetabaseProvider CreateMetabaseProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<MetabaseConnectionOptions>(options);
            var providerSettings = GetSettings<MetabaseSettings>(settings);

            return ActivatorUtilities.CreateInstance<MetabaseProvider>(_serviceProvider, providerOptions,
                providerSettings ?? MetabaseSettings.Default, logger);
        }

        private AmazonS3Provider CreateAmazonS3Provider(string options, string settings)
        {
            var providerOptions = GetOptions<AmazonS3ConnectionOptions>(options);
            var providerSettings = GetSettings<AmazonS3Settings>(settings);

            return ActivatorUtilities.CreateInstance<AmazonS3Provider>(_serviceProvider, providerOptions,
                providerSettings ?? AmazonS3Settings.Default);
        }

        private SsasTabularProvider CreateSsasTabularProvider(string options, string settings)
        {
            var providerOptions = GetOptions<SsasTabularConnectionOptions>(options);
            var providerSettings = GetSettings<SsasTabularSettings>(settings);

            return ActivatorUtilities.CreateInstance<SsasTabularProvider>(_serviceProvider, providerOptions,
                providerSettings ?? SsasTabularSettings.Default);
        }

        private MicrosoftEntraProvider CreateMicrosoftEntraProvider(string options, string settings)
        {
            var providerOptions = GetOptions<MicrosoftEntraConnectionOptions>(options);
            var providerSettings = GetSettings<MicrosoftEntraSettings>(settings);

            return ActivatorUtilities.CreateInstance<MicrosoftEntraProvider>(_serviceProvider, providerOptions,
                providerSettings ?? MicrosoftEntraSettings.Default);
        }

        private OpenApiProvider CreateOpenApiProvider(string options, string settings, IIngestionLogger ingestionLogger)
        {
            var providerOptions = GetOptions<OpenApiConnectionOptions>(options);
            var providerSettings = GetSettings<OpenApiProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<OpenApiProvider>(_serviceProvider, providerOptions,
                providerSettings ?? OpenApiProviderSettings.Default, ingestionLogger);
        }

        private TableauProvider CreateTableauProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<TableauConnectionOptions>(options);
            var providerSettings = GetSettings<TableauProviderSettings>(settings);
            
            return ActivatorUtilities.CreateInstance<TableauProvider>(_serviceProvider,
                providerOptions, providerSettings ?? TableauProviderSettings.Default, logger);
        }

        private QlikProvider CreateQlikProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<QlikConnectionOptions>(options);
            var providerSettings = GetSettings<QlikProviderSettings>(settings);

            return ActivatorUtilities.CreateInstance<QlikProvider>(_serviceProvider,
                providerOptions, providerSettings ?? QlikProviderSettings.Default, logger);
        }

        private QlikSenseOnPremProvider CreateQlikOnPremProvider(string options, string settings, IIngestionLogger logger)
        {
            var providerOptions = GetOptions<QlikSenseOnPremConnectionOptions>(options);
            var providerSettings = GetSettings<QlikSenseOnPremSettings>(settings);

            return ActivatorUtilities.CreateInstance<QlikSenseOnPremProvider>(_serviceProvider,
                providerOptions, providerSettings ?? QlikSenseOnPremSettings.Default, logger);
        }

        private DbtProvider CreateDbtProvider(string providerOptions, string settings, IIngestionLogger logger)
        {
            // Same steps as the other builders; only the local names differ.
            var validFileOptions = GetOptions<DbtConnectionOptions>(providerOptions);
            var validSettings = GetSettings<DbtProviderSettings>(settings);
            return ActivatorUtilities.CreateInstance<DbtProvider>(_serviceProvider, validFileOptions, validSettings ?? DbtProviderSettings.Default, logger);
        }
        
        private DatabricksProvider CreateDatabricksProvider(string providerOptions, string settings)
        {
            var options = GetOptions<DatabricksConnectionOptions>(providerOptions);
            var providerSettings = GetSettings<DatabricksSettings>(settings);
            // Unlike the other builders, the null-settings fallback here is a newly constructed
            // DatabricksSettings rather than a Default member.
            return ActivatorUtilities.CreateInstance<DatabricksProvider>(_serviceProvider,
                options, providerSettings ?? new DatabricksSettings());
        }

        private DatabricksOldProvider CreateDatabricksOldProvider(string providerOptions, string settings)
        {
            var options = GetOptions<DatabricksOldConnectionOptions>(providerOptions);
            var providerSettings = GetSettings<DatabricksOldProviderSettings>(settings);
            return ActivatorUtilities.CreateInstance<DatabricksOldProvider>(_serviceProvider,
                options, providerSettings ?? DatabricksOldProviderSettings.Default);
        }

        private KeboolaProvider CreateKeboolaProvider(string providerOptions, string settings)
        {
            var options = GetOptions<KeboolaConnectionOptions>(providerOptions);
            var providerSettings = GetSettings<KeboolaProviderSettings>(settings);
            return ActivatorUtilities.CreateInstance<KeboolaProvider>(_serviceProvider,
                options, providerSettings ?? KeboolaProviderSettings.Default);
        }
        
        private static TConnection GetOptions<TConnection>(string options)
        {
            // Malformed JSON makes JsonConvert throw before the null check is reached; the check
            // catches input that parses to null, such as the literal JSON null.
            var connectionOptions = JsonConvert.DeserializeObject<TConnection>(options);
            if (connectionOptions is null)
            {
                // SerializationException comes from System.Runtime.Serialization and names the
                // target type, so the message shows which options type could not be produced.
                throw new SerializationException($"Options cannot be deserialized to type {typeof(TConnection).Name}");
            }

            // Overrides run only for option types that implement IHasOptionalSettings, and only
            // after deserialization, so they act on the fully populated options object.
            if (connectionOptions is IHasOptionalSettings hasOptionalSettings)
            {
                OptionalSettingsOverrideHelper.ApplyOverrides(hasOptionalSettings);
            }

            return connectionOptions;
        }

        private static TSettings? GetSettings<TSettings>(string settings)
        {
            // A null result is allowed here; the Create* builders substitute a default settings
            // object for it.
            return JsonConvert.DeserializeObject<TSettings>(settings ?? string.Empty);
        }
    }
}
