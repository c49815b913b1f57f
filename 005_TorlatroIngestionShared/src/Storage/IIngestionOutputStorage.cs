/*
 * Stores a batch of (query id, query, data type) results under one key, per message version and
 * run.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared.Enums;
namespace Torlatro.Ingestion.Shared.Storage
{
    public interface IIngestionOutputStorage
    {
        Task Store(IEnumerable<(int queryId, string query, IngestionDataType dataType)> results, string storeKey, int messageVersionId, int ingestionRunId);
    }
}
