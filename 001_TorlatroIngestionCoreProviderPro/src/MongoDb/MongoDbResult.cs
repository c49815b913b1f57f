/*
 * Result keys for MongoDB databases and collections, prefixed core_mongodb_api_.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MongoDb;

internal static class MongoDbResult
{
    public const string Databases = "core_mongodb_api_database";
    public const string Collections = "core_mongodb_api_collection";
}
