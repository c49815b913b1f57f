/*
 * Key and value strings used when reading Qlik JSON payloads. They are grouped roughly by payload:
 * general item fields, resource and lineage fields, engine response keys, connector details, item
 * type values and personal-space values. The strings are matched exactly as written, so casing is
 * part of each value.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

public static class Constant
{
    // Field names for JSON data
    public const string DATA = "data";
    public const string ID = "id";
    public const string NAME = "name";
    public const string TYPE = "type";
    public const string ITEMID = "itemId";
    public const string NEXT = "next";
    public const string LINKS = "links";
    public const string HREF = "href";
    public const string DATASETTYPE = "datasetType";
    /// <summary>
    /// CREATEDAT, CREATEDTIME and CREATEDDATE are three distinct keys with different spellings, so
    /// a reader must use the one its payload carries.
    /// </summary>
    public const string CREATEDAT = "createdAt";
    public const string UPDATEDAT = "updatedAt";
    public const string SECUREQRI = "secureQri";
    /// <summary>
    /// QRI is lower-case "qri" while TABLEQRI below is "tableQRI"; neither spelling can be
    /// normalised without changing what is matched.
    /// </summary>
    public const string QRI = "qri";
    public const string SPACEID = "spaceId";
    public const string SPACE = "space";
    public const string CREATEDTIME = "createdTime";
    public const string LASTMODIFIEDTIME = "lastModifiedTime";
    public const string OPERATIONAL = "operational";
    public const string SIZE = "size";
    public const string ROWCOUNT = "rowCount";
    public const string DATATYPE = "dataType";
    public const string PRIMARYKEY = "primaryKey";
    public const string NULLABLE = "nullable";
    public const string SCHEMA = "schema";
    public const string DATAFIELDS = "dataFields";

    /// <summary>
    /// Keys for resource, dataset schema and lineage graph payloads.
    /// </summary>
    public const string RESOURCETYPE = "resourceType";
    public const string USAGE = "usage";
    public const string CREATEDDATE = "createdDate";
    public const string MODIFIEDDATE = "modifiedDate"; 
    public const string RESOURCEID = "resourceId"; 
    public const string DATASETSCHEMA = "datasetSchema"; 
    public const string GRAPH = "graph"; 
    public const string NODES = "nodes"; 
    public const string RESOURCES = "resources"; 
    public const string LINEAGE = "lineage"; 
    public const string TABLELABEL = "tableLabel";
    public const string TABLEQRI = "tableQRI";

    /// <summary>
    /// Keys of engine responses and object layouts, most with the q prefix Qlik uses, alongside the
    /// plain result key.
    /// </summary>
    public const string OWNERID = "ownerId";
    public const string QID = "qId";
    public const string RESULT = "result";
    public const string QRETURN = "qReturn";
    public const string QTYPE = "qType";
    public const string QHANDLE = "qHandle";
    public const string QLAYOUT = "qLayout";
    public const string QMETA = "qMeta";
    public const string QCHILDLIST = "qChildList";
    public const string QITEMS = "qItems";
    public const string QINFO = "qInfo";
    public const string QLIST = "qList";

    /// <summary>
    /// Keys for data connections and table qualifiers.
    /// </summary>
    public const string CONNECTORPROPERTIES = "connectorProperties";
    public const string TABLEQUALIFIERS = "tableQualifiers";
    public const string CONNECTIONINFO = "connectionInfo";
    public const string SOURCECONNECTORID = "sourceConnectorID";
    public const string DATABASENAME = "databaseName";
    public const string SCHEMANAME = "schemaName";
    public const string TABLES = "tables";
    /// <summary>
    /// These three are spelled "dataconnector..." in lower case, unlike SOURCECONNECTORID's
    /// "sourceConnectorID", and must keep that casing to match.
    /// </summary>
    public const string DATACONNECTORID = "dataconnectorid";
    public const string DATACONNECTORNAME = "dataconnectorName";
    public const string DATACONNECTORPLATFORM = "dataconnectorPlatform";

    /// <summary>
    /// Type values rather than keys, naming an app or a dataset.
    /// </summary>
    public const string APP = "app";
    public const string DATASET = "dataset";

    /// <summary>
    /// A fixed id and name used for the personal space; the id uses hyphens and the name an
    /// underscore.
    /// </summary>
    public const string PERSONAL_SPACE_ID = "personal-space-id";
    public const string PERSONAL_SPACE_NAME = "personal_space";

    /// <summary>
    /// Key of an object's hypercube definition.
    /// </summary>
    public const string HYPERCUBE = "qHyperCube";
}
