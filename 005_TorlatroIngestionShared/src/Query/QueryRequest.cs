/*
 * Wraps one query definition together with the run input and a source name, and derives the keys
 * that identify the query and its output. QueryRequestCollection groups such requests for one
 * source.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torlatro.Ingestion.Shared.Query
{
    public sealed class QueryRequest
    {
        /// <summary>
        /// Used as Source when none is given, so keys read like "_#Orders".
        /// </summary>
        public const string EmptySource = "_";

        private readonly IIngestionOperationInput _ingestionRunnerInputVm;
        private readonly IngestionQueryVm _ingestionQueryVm;

        public QueryRequest(IIngestionOperationInput ingestionRunnerInputVm, IngestionQueryVm ingestionQueryVm, string source = null)
        {
            _ingestionRunnerInputVm = ingestionRunnerInputVm;
            _ingestionQueryVm = ingestionQueryVm;
            Source = source ?? EmptySource;
        }

        public string MessageType => _ingestionQueryVm.MessageType;
        public string Query => _ingestionQueryVm.Query;
        public string Identifier => _ingestionRunnerInputVm.Identifier;
        public string Key => $"{Source}#{_ingestionQueryVm.MessageType}";
        public IReadOnlyDictionary<string, object> Options => _ingestionQueryVm.Options;

        /// <summary>
        /// ProcessingOrder is padded to two digits: source "db1", order 3 and type "Orders" give
        /// "db1#03#Orders"; order 120 stays three digits.
        /// </summary>
        public string FileKey => $"{Source}#{_ingestionQueryVm.ProcessingOrder.ToString("00", CultureInfo.InvariantCulture)}#{_ingestionQueryVm.MessageType}";

        public string Source { get; }

        /// <summary>
        /// Both "source" and "database" resolve to Source, matched after lowercasing; any other key
        /// yields an empty string.
        /// </summary>
        public string GetValue(string key)
        {
            return key.ToLower() switch
            {
                "source" => Source,
                "database" => Source,
                _ => string.Empty
            };
        }
    }

    public sealed class QueryRequestCollection
    {
        public QueryRequestCollection(IEnumerable<QueryRequest> queryRequests, string source, bool changeDatabase)
        {
            ChangeDatabase = changeDatabase;
            Source = source;
            // The requests are copied into a list once, so later changes to the source sequence
            // are not seen.
            QueryRequests = queryRequests.ToList();
        }

        public bool ChangeDatabase { get; }
        public string Source { get; }
        
        public IReadOnlyCollection<QueryRequest> QueryRequests { get; }
    }
}
