/*
 * Writes raw payload rows into a per-store table in the dis schema and reads node and edge rows
 * back from such tables in pages of up to 1000, ordered by OffsetId. It also resolves a reference
 * id to an ingestion id. Reads build a raw SELECT for the store and let EF Core compose filtering,
 * ordering, paging and projection on top. Each read counts the matching rows first, then fetches
 * pages until that many have been fetched.
 */
using System.Linq.Expressions;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Data;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class IngestionDataService
{
    private readonly IngestionWorkerContext _db;
    public IngestionDataService(IngestionWorkerContext db)
    {
        _db = db;
    }
    public Task InsertData(string tableStoreName, int ingestionId, int messageVersionId, string dataType, int batchPosition, string itemName, byte[] data)
    {                
        return _db.Database.ExecuteSqlRawAsync($"""
            INSERT INTO {QualifiedStoreTable(tableStoreName)} (Ingestion_Id, Message_Version_Id, Reference_SID, Format, Batch_Position, Content, Item_Name)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            """, ingestionId, messageVersionId, 0, dataType, batchPosition, data, itemName);
    }

    /// <summary>
    /// requestOffset 0 streams the whole ingestion; a positive value is an inclusive lower bound on
    /// OffsetId. For example, offset 500 with 2300 matching rows yields pages of 1000, 1000 and
    /// 300.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyCollection<IngestionNodeVm>> GetIngestionNodes(string store, int ingestionId, int requestOffset)
    {
        var queryable = DataQueryable<IngestionNodeData>(IngestionDataNodeSql(store));

        List<IngestionNodeVm>? nextData = null;

        var totalCount = requestOffset == 0 
            ? await GetCount(queryable, ingestionId) 
            : await GetCount(queryable, ingestionId, requestOffset);

        var totalFetched = 0;

        // Null disables the OffsetId filter inside the query predicate.
        int? localOffset = requestOffset > 0 ? requestOffset : null;

        while (totalFetched < totalCount)
        {                               
            nextData = await queryable
                .Where(x => x.IngestionId == ingestionId && (localOffset == null || x.OffsetId >= localOffset))
                .OrderBy(x => x.OffsetId)
                .Take(1000)
                .Select(Mapper.IngestionNodeMapper)
                .ToListAsync();

            totalFetched += nextData.Count;
            // The next page starts just past the last OffsetId returned, which relies on the
            // ascending OrderBy above.
            localOffset = nextData[^1].OffsetId + 1;

            yield return nextData;          
        }
    }

    /// <summary>
    /// Same counting and paging as GetIngestionNodes, applied to edge rows and the edge projection.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyCollection<IngestionEdgeVm>> GetIngestionEdges(string store, int ingestionId, int requestOffset)
    {
        var queryable = DataQueryable<IngestionEdgeData>(IngestionDataEdgeSql(store));

        List<IngestionEdgeVm>? nextData = null;

        var totalCount = requestOffset == 0
            ? await GetCount(queryable, ingestionId)
            : await GetCount(queryable, ingestionId, requestOffset);

        var totalFetched = 0;

        int? localOffset = requestOffset > 0 ? requestOffset : null;

        while (totalFetched < totalCount)
        {
            nextData = await queryable
                .Where(x => x.IngestionId == ingestionId && (localOffset == null || x.OffsetId >= localOffset))
                .OrderBy(x => x.OffsetId)
                .Take(1000)
                .Select(Mapper.IngestionEdgeMapper)
                .ToListAsync();

            totalFetched += nextData.Count;
            localOffset = nextData[^1].OffsetId + 1;

            yield return nextData;
        }
    }

    /// <summary>
    /// Counts every row of the ingestion; used when no start offset was requested.
    /// </summary>
    private static async Task<int> GetCount(IQueryable<IIngestionDataRow> queryable, int ingestionId)
    {
        return await queryable.Where(x => x.IngestionId == ingestionId).CountAsync();
    }

    /// <summary>
    /// Counts only rows at or after the offset, so the paging loop's total matches the rows the
    /// offset-filtered pages return.
    /// </summary>
    private static async Task<int> GetCount(IQueryable<IIngestionDataRow> queryable, int ingestionId, int offset)
    {
        return await queryable.Where(x => x.IngestionId == ingestionId).Where(x => x.OffsetId >= offset).CountAsync();
    }
    
    /// <summary>
    /// FromSqlRaw yields a composable query, so later Where, OrderBy and Take run in the database
    /// on top of the raw SELECT.
    /// </summary>
    private IQueryable<T> DataQueryable<T>(string sql) where T : class, IIngestionDataRow
    {
        return _db.Set<T>().FromSqlRaw(sql);
    }

    internal static string QualifiedStoreTable(string store)
    {
        // Doubling ']' keeps the whole name inside one bracketed identifier, e.g. "a]b" becomes
        // "[dis].[a]]b]".
        return $"[dis].[{store.Replace("]", "]]")}]";
    }

    /// <summary>
    /// The projections are expression trees so EF Core translates them to SQL; MessageType is read
    /// through the MessageVersion navigation.
    /// </summary>
    private static class Mapper
    {
        public static readonly Expression<Func<IngestionNodeData, IngestionNodeVm>> IngestionNodeMapper = e => new IngestionNodeVm()
        {
            OffsetId = e.OffsetId,
            IngestionId = e.IngestionId,
            MessageType = e.MessageVersion.CMessageType.EnumKey,
            Action = e.Action,
            KeyValue = e.KeyValue,
            KeyHash = e.KeyHash,
            ParentKeyValue = e.ParentKeyValue,
            ParentKeyHash = e.ParentKeyHash,
            Content = e.Content
        };

        public static readonly Expression<Func<IngestionEdgeData, IngestionEdgeVm>> IngestionEdgeMapper = e => new IngestionEdgeVm
        {
            OffsetId = e.OffsetId,
            IngestionId = e.IngestionId,
            MessageType = e.MessageVersion.CMessageType.EnumKey,
            Action = e.Action,
            KeyHash = e.KeyHash,
            FromKeyValue = e.FromKeyValue,
            FromKeyHash = e.FromKeyHash,
            ToKeyValue = e.ToKeyValue,
            ToKeyHash = e.ToKeyHash,
            RelationTypeKey = e.RelationTypeKey,
            Content = e.Content
        };
    }

    private static string IngestionDataNodeSql(string store)
    {
        // Strips leading '[' and trailing ']' so an already bracketed "[Orders]" is quoted as
        // "[dis].[Orders]" rather than nested brackets.
        store = store.TrimStart('[').TrimEnd(']');
        return
            $"SELECT Offset_Id, Ingestion_Id, Message_Version_Id, Action, Key_Value, Key_Hash, Parent_Key_Value, Parent_Key_Hash, Content FROM {QualifiedStoreTable(store)}";
    }

    private static string IngestionDataEdgeSql(string store)
    {
        store = store.TrimStart('[').TrimEnd(']');
        return
            $"SELECT Offset_Id, Ingestion_Id, Message_Version_Id, Action, Key_Hash, From_Key_Value, From_Key_Hash, To_Key_Value, To_Key_Hash, Relation_Type_Key, Content FROM {QualifiedStoreTable(store)}";
    }

    /// <summary>
    /// Returns the highest IngestionId among rows with the given ReferenceSid, and throws
    /// NotFoundException when none exists.
    /// </summary>
    public async Task<int> GetIngestion(int referenceIngestionId)
    {
        var ingestion = await _db.Ingestions
            .Where(x => x.ReferenceSid == referenceIngestionId)
            .OrderByDescending(x => x.IngestionId)
            .Select(x => new { x.IngestionId })
            .FirstOrDefaultAsync();

        if (ingestion == null)
            throw new NotFoundException($"Ingestion with reference id '{referenceIngestionId}' not found");

        return ingestion.IngestionId;
    }
}
