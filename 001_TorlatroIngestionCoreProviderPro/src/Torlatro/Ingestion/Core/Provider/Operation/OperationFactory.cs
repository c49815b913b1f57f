/*
 * Maps a provider key to the operation that handles it. Keys are grouped into fixed sets, and each
 * set is paired with an operation type. The matching operation is then resolved from the
 * dependency injection container, so every mapped type must be registered there. A separate method
 * resolves the external runtime operation and binds it to a file source.
 */
using System.Diagnostics.CodeAnalysis;
using Torlatro.Ingestion.Core.Provider.Interface;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public sealed class OperationFactory(IServiceProvider serviceProvider)
{
    private static readonly HashSet<string> DbProviders = new()
    {
        "core_sql_server", "core_azure_sql", "core_ssrs", "core_snowflake", "core_mysql", "core_oracle",
        "core_postgresql", "core_amazon_redshift", "core_teradata", "core_neo4j", "core_clickhouse",
        "core_mariadb", "core_vertica", "core_elasticsearch"
    };

    private static readonly HashSet<string> JsonRestApiProviders =
    [
        "core_power_bi", "core_azure_data_factory", "core_ssas_tabular"
    ];

    private static readonly HashSet<string> FileRestApiProviders =
    [
        "core_tableau", "core_qlik", "core_openapi", "core_metabase", "core_amazon_s3", "core_qlik_sense_enterprise",
        "core_confluent_kafka", "core_airflow", "core_sap_bw", "core_apache_kafka", "core_soda", "core_visehub_dmw", "core_milvus"
    ];

    private static readonly HashSet<string> JsonQueryProviders =
    [
        "core_dbt", "core_keboola", "core_mongodb", "core_databricks", "core_microsoft_entra", "core_microsoft_fabric"
    ];

    private static readonly HashSet<string> JsonLiteQueryProviders =
    [
        "core_databricks_v2", "core_apache_hive"
    ];

    private static readonly HashSet<string> BigQueryProviders = [
        "core_google_bigquery"
    ];

    private static readonly HashSet<string> SapHanaProviders = [
        "core_sap_hana"
    ];

    private static readonly HashSet<string> FileProviders = [
        "core_csv", "core_json", "core_xml"
    ];

    /// <summary>
    /// The dictionary is keyed by set instances, so a lookup scans every entry rather than hashing
    /// the provider key.
    /// </summary>
    private static readonly Dictionary<IReadOnlySet<string>, Type> ProviderMappings = new()
    {
        { DbProviders, typeof(DatabaseOperation) },
        { JsonRestApiProviders, typeof(JsonRestApiOperation) },
        { JsonQueryProviders, typeof(JsonRestQueryApiOperation) },
        { JsonLiteQueryProviders, typeof(JsonLiteQueryApiOperation) },
        { FileRestApiProviders, typeof(FileRestApiDataOperation) },
        { BigQueryProviders, typeof(BigQueryOperation) },
        { SapHanaProviders, typeof(SapHanaOperation) },
        { FileProviders, typeof(FileOperation) },
    };

    public IIngestionOperation GetOperation(string providerKey)
    {
        // A null, empty or whitespace key throws before any lookup takes place.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerKey);

        // The first set that contains the key decides the type, using the sets' default
        // case-sensitive comparison. For example, "core_mongodb" maps to
        // JsonRestQueryApiOperation. An unmatched key produces a default entry with a null Value,
        // which leads to NotSupportedException.
        var operationType = ProviderMappings
                                .FirstOrDefault(mapping => mapping.Key.Contains(providerKey)).Value
                            ?? throw new NotSupportedException(
                                $"Provider with key '{providerKey}' is not supported");

        // GetRequiredService throws when the type is not registered, and the cast guards against a
        // registered type that is not an operation.
        return serviceProvider.GetRequiredService(operationType) as IIngestionOperation
               ?? throw new InvalidOperationException($"Service of type {operationType.Name} does not implement IIngestionOperation");
    }

    /// <summary>
    /// The NotNull attribute tells the nullability analysis that file is non-null once this method
    /// returns. The source is set on the resolved instance before it is handed out.
    /// </summary>
    public ExternalRuntimeOperation GetExternalLoadOperation([NotNull] string? file, string container)
    {
        var operation = serviceProvider.GetRequiredService<ExternalRuntimeOperation>();
        operation.SetFileSource(file, container);

        return operation;
    }
}
