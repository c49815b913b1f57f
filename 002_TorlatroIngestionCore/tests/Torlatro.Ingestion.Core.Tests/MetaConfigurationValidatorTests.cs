/*
 * Tests that MetaConfigurationValidator removes only the entries tied to a failing provider or a
 * malformed message version, reports why, and leaves the rest of the configuration applied. Each
 * case builds a small configuration from the helpers at the end, where every version is "1" so
 * pairings match by type name.
 */
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Core.Metadata;

namespace Torlatro.Ingestion.Core.Tests;

public class MetaConfigurationValidatorTests
{
    [Fact]
    public void Validate_DropsOnlyTheFailingProvidersBlock()
    {
        // core_good and core_bad share message type "table"; core_bad alone owns "view", and its
        // data source type names a provider the store does not know.
        var configuration = new MetaConfiguration
        {
            BaseTypes = ["object"],
            MessageTypes = [MessageType("table"), MessageType("view")],
            MessageVersions = [MessageVersion("table"), MessageVersion("view")],
            DataSourceTypes =
            [
                new DataSourceType { EnumKey = "good_db", Provider = "core_good" },
                new DataSourceType { EnumKey = "bad_db", Provider = "core_bad" }
            ],
            DataSourceVersions =
            [
                new DataSourceVersion { DataSourceType = "good_db", EnumKey = "1" },
                new DataSourceVersion { DataSourceType = "bad_db", EnumKey = "1" },
                new DataSourceVersion { DataSourceType = "ghost_db", EnumKey = "1" }
            ],
            DataSourceVersionMessageVersions =
            [
                Pair("good_db", "table"),
                Pair("bad_db", "table"),
                Pair("bad_db", "view")
            ]
        };

        // Only core_good is a known provider, and only json is a known message format.
        var result = MetaConfigurationValidator.Validate(configuration, ["core_good"], ["json"]);

        Assert.Equal(["core_good"], result.AppliedProviders);
        Assert.Equal(["core_bad"], result.FailedProviders);
        // core_bad gets exactly one skip reason. The ghost_db version points at no data source
        // type, so no provider owns it and its error is listed apart.
        Assert.Contains("unknown provider 'core_bad'", Assert.Single(result.SkippedProviders["core_bad"]));
        Assert.Contains("ghost_db", Assert.Single(result.UnattributedErrors));
        Assert.Equal(["good_db"], result.Configuration.DataSourceTypes.Select(x => x.EnumKey));
        Assert.Equal(["good_db"], result.Configuration.DataSourceVersions.Select(x => x.DataSourceType));
        // table survives because core_good still pairs with it, while view goes with core_bad, its
        // only user.
        Assert.Equal(["table"], result.Configuration.MessageTypes.Select(x => x.EnumKey));
        Assert.Equal(["table"], result.Configuration.MessageVersions.Select(x => x.MessageType));
        Assert.Equal(["good_db/table"], result.Configuration.DataSourceVersionMessageVersions
            .Select(x => x.DataSourceVersion.DataSourceType + "/" + x.MessageVersion.MessageType));
    }

    [Fact]
    public void Validate_DropsAMalformedMessageVersionAndItsPairings_ChargingItsOwner()
    {
        var version = MessageVersion("table");
        // The field key contains a semicolon, which the validator must refuse.
        version.FieldsJson = """[{"key":"id;drop","databaseDataType":"int"}]""";
        var configuration = new MetaConfiguration
        {
            MessageTypes = [MessageType("table")],
            MessageVersions = [version],
            DataSourceTypes = [new DataSourceType { EnumKey = "good_db", Provider = "core_good" }],
            DataSourceVersions = [new DataSourceVersion { DataSourceType = "good_db", EnumKey = "1" }],
            DataSourceVersionMessageVersions = [Pair("good_db", "table")]
        };

        var result = MetaConfigurationValidator.Validate(configuration, ["core_good"], ["json"]);

        // The error is charged to core_good, the provider whose data source pairs with the table
        // version.
        Assert.Contains("field key 'id;drop'", Assert.Single(result.SkippedProviders["core_good"]));
        Assert.Empty(result.Configuration.MessageVersions);
        Assert.Empty(result.Configuration.DataSourceVersionMessageVersions);
        // The dropped version is reported as its message type and version.
        Assert.Equal([("table", "1")], result.DroppedMessageVersions);
    }

    /// <summary>
    /// The abbreviation is the key's first character, so table gets t and view gets v.
    /// </summary>
    private static MessageType MessageType(string key) => new() { EnumKey = key, Abbreviation = key[..1], BaseType = null };

    /// <summary>
    /// A valid version 1 in json format, with one int field named id.
    /// </summary>
    private static MessageVersion MessageVersion(string type) => new()
    {
        MessageType = type,
        Version = "1",
        MessageFormat = "json",
        IngestionScript = "",
        FieldsJson = """[{"key":"id","databaseDataType":"int"}]"""
    };

    /// <summary>
    /// Both sides use version 1, matching the EnumKey of every data source version and the Version
    /// of every message version built here.
    /// </summary>
    private static DataSourceVersionMessageVersion Pair(string dataSourceType, string messageType) => new()
    {
        DataSourceVersion = new DataSourceVersionKey { DataSourceType = dataSourceType, Version = "1" },
        MessageVersion = new MessageVersionKey { MessageType = messageType, Version = "1" }
    };
}
