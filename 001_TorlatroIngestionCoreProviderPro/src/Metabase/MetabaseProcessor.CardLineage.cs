using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase
{
    public partial class MetabaseProcessor
    {
        /// <summary>
        /// Turns the <c>result_metadata</c> array of one card into one
        /// <c>MetabaseCardColumn</c> per column object. A column whose <c>field_ref</c>
        /// names a field id gets a <c>core_hasDataSource</c> edge to that field, but only
        /// when the field was actually emitted. A derived (expression) column is traced
        /// through the card's query stages when derived lineage is enabled, and gets an
        /// edge to every emitted field it depends on.
        /// </summary>
        private (int cols, int refCols, int refColsResolved, int derivedCols, int derivedEdges, int derivedUnshipped) ProcessCardColumns(
            string cardId, string cardUniqueId, JObject rawCard,
            List<MetabaseCardColumn> cardColumns, List<MetabaseRelation> relations, HashSet<string> coveredFieldIds)
        {
            var resultMetadata = ReadResultMetadata(rawCard["result_metadata"]);
            if (resultMetadata == null)
            {
                return (0, 0, 0, 0, 0, 0);
            }

            // Resolved lazily, at most once per card — only when some column is derived from an
            // expression.
            List<JObject> stages = null;
            var derivedColumns = 0;
            var derivedEdges = 0;
            var derivedUnshipped = 0;
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);
            var node = 0;
            var refColumns = 0;
            var refColsResolved = 0;
            foreach (var element in resultMetadata)
            {
                if (!(element is JObject column))
                {
                    continue;
                }

                // Position is the index among object entries only, so skipped non-object entries
                // do not leave gaps.
                var position = node;

                var name = MetabaseCardColumn.ResolveColumnName(
                    column["name"]?.ToString(), column["display_name"]?.ToString(), position);

                var reference = ClassifyFieldRef(column["field_ref"]);

                if (reference.UnrecognizedTag != null)
                {
                    UnrecognizedFieldRefTags.Add(reference.UnrecognizedTag);
                }

                // usedKeys is per card, so two columns resolving to the same name still get
                // distinct keys within this card.
                var columnKey = MetabaseCardColumn.BuildUniqueKey(cardId, name, usedKeys);

                cardColumns.Add(new MetabaseCardColumn
                {
                    UniqueId = columnKey,
                    ParentKey = cardUniqueId,
                    Name = GetName(name),
                    DisplayName = column["display_name"]?.ToString(),
                    BaseType = column["base_type"]?.ToString(),
                    SemanticType = column["semantic_type"]?.ToString(),
                    Position = position,
                    FieldRefKind = reference.Kind,
                    SourceFieldId = reference.FieldId
                });
                // The counter rises only after a column is added, so its final value is the number
                // of columns emitted.
                node++;

                if (reference.FieldId == null)
                {
                    // A column with no field id gets lineage only when it is an expression column
                    // and derived lineage is on. Field-name and none columns end here.
                    if (!_settings.EmitDerivedColumnLineage || reference.Kind != "expression")
                    {
                        continue;
                    }

                    // Stages are resolved once per card, at the first expression column, and then
                    // reused by every later derived column.
                    stages ??= ResolveQueryStages(rawCard);

                    var dependencyIds = new HashSet<string>(StringComparer.Ordinal);

                    CollectDerivedFieldIds(column["field_ref"], stages, dependencyIds);

                    var linked = false;
                    foreach (var dependencyId in OrderFieldIds(dependencyIds))
                    {
                        var dependencyKey = $"{MetabaseEntityKey.Field.ShortName}|{dependencyId}";

                        // A dependency whose field was never emitted gets no edge. It is counted
                        // in derivedUnshipped instead.
                        if (!ProcessedFields.Contains(dependencyKey))
                        {
                            derivedUnshipped++;
                            continue;
                        }

                        relations.Add(new MetabaseRelation
                        {
                            FromObjectKey = columnKey,
                            Name = "core_hasDataSource",
                            ToObjectKey = dependencyKey
                        });

                        // Recording the id here lets ProcessCardFieldDependencies skip it, so the
                        // card itself does not get a second edge to the same field.
                        coveredFieldIds.Add(dependencyId);
                        derivedEdges++;
                        linked = true;
                    }

                    // A derived column counts as resolved only if at least one edge was actually
                    // added. A column whose dependencies all went unshipped adds nothing here.
                    if (linked)
                    {
                        derivedColumns++;
                    }
                }
                else
                {
                    refColumns++;

                    // A field id that was never emitted is dropped, never edged to a missing child
                    var fieldKey = $"{MetabaseEntityKey.Field.ShortName}|{reference.FieldId.Value}";

                    if (ProcessedFields.Contains(fieldKey))
                    {
                        relations.Add(new MetabaseRelation
                        {
                            FromObjectKey = columnKey,
                            Name = "core_hasDataSource",
                            ToObjectKey = fieldKey
                        });

                        coveredFieldIds.Add(reference.FieldId.Value.ToString(CultureInfo.InvariantCulture));
                        refColsResolved++;
                    }
                }
            }

            // The tuple is (columns, field-id columns, field-id columns edged, derived columns
            // with edges, derived edges, derived dependencies without an emitted field).
            return (node, refColumns, refColsResolved, derivedColumns, derivedEdges, derivedUnshipped);
        }

        /// <summary>
        /// result_metadata arrives either as an embedded array or as a serialized JSON string
        /// that must be parsed first. A null, non-array, or unparseable value yields null.
        /// </summary>
        private static JArray ReadResultMetadata(JToken token)
        {
            if (token is JArray array)
            {
                return array;
            }

            if (token is JValue value && value.Type == JTokenType.String)
            {
                var raw = value.Value<string>();
                // A blank string is treated the same as absent metadata.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                try
                {
                    return JArray.Parse(raw);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Classify one column's field_ref into a normalized kind + optional field id.
        ///
        /// An array whose tag is not a field reference yields NO field id. For field refs, the
        /// field id is taken from slot 1 before slot 2 — the first integer slot wins.
        /// </summary>
        private static (string Kind, int? FieldId, string UnrecognizedTag) ClassifyFieldRef(JToken fieldRef)
        {
            if (!(fieldRef is JArray array) || array.Count == 0)
            {
                return ("none", null, null);
            }

            var tag = array[0]?.ToString();
            if (!MetabaseCardColumn.IsFieldRefTag(tag))
            {
                // Every non-field reference is a derived column. A tag that is not a known
                // derived tag is handed back so it can be tallied (UnrecognizedFieldRefTags).
                var knownDerived = MetabaseCardColumn.IsKnownDerivedTag(tag);

                // A null tag is reported as "<null>" so it can still be tallied.
                return ("expression", null, knownDerived ? null : (tag ?? "<null>"));
            }

            // ["field", 123, opts] or ["field", "Name", {base-type}]; only positions 1-2 carry
            // the id/name. Probe slot 1 before slot 2.
            var slot1 = array.Count > 1 ? array[1] : null;
            // Slot 1 is checked before slot 2, so an integer in slot 1 wins even when slot 2 also
            // holds an integer.
            if (slot1 != null && slot1.Type == JTokenType.Integer)
            {
                return ("field_id", slot1.Value<int>(), null);
            }

            var slot2 = array.Count > 2 ? array[2] : null;
            if (slot2 != null && slot2.Type == JTokenType.Integer)
            {
                return ("field_id", slot2.Value<int>(), null);
            }

            // A name-only reference is classed as field_name and carries no id, so it gets no
            // field edge.
            if ((slot1 != null && slot1.Type == JTokenType.String)
                || (slot2 != null && slot2.Type == JTokenType.String))
            {
                return ("field_name", null, null);
            }

            // A field tag with neither an integer nor a string in slots 1 and 2 is treated as an
            // expression. No unknown tag is reported for it.
            return ("expression", null, null);
        }

        /// <summary>
        /// What the CARD is stored under, chosen by the Metabase card <c>type</c>:
        /// <code>
        ///   question -> CollectionCard, owner = collection
        ///   model    -> Model,          owner = collection
        ///   metric   -> Metric,         owner = collection
        /// </code>
        /// while a dashboard card is always stored as a dashboard-level card owned by its
        /// dashboard.
        /// </summary>
        /// <returns>(artifactKey, ownerKey, typeLabel)</returns>
        private (string artifactKey, string ownerKey, string cardType) GetCardKeysByType(
            string cardId, string cardType, string collectionId, string dashboardId)
        {
            // A dashboard id overrides the card type. Even models and metrics shown on a dashboard
            // are keyed as dashboard cards with the default type label.
            if (!string.IsNullOrEmpty(dashboardId))
            {
                var dashboardOwnerKey = $"{MetabaseEntityKey.Dashboard.ShortName}|{dashboardId}";
                var dashboardArtifactKey = $"{MetabaseEntityKey.DashboardCard.ShortName}|{cardId}";
                return (dashboardArtifactKey, dashboardOwnerKey, DefaultCardType);
            }

            var ownerKey = CollectionKey(collectionId);

            string artifactKey;
            string typeLabel;
            switch (cardType)
            {
                case ModelCardType:
                    artifactKey = $"{MetabaseEntityKey.Model.ShortName}|{cardId}";
                    typeLabel = ModelCardType;
                    break;
                case MetricCardType:
                    artifactKey = $"{MetabaseEntityKey.Metric.ShortName}|{cardId}";
                    typeLabel = MetricCardType;
                    break;
                default:
                    artifactKey = $"{MetabaseEntityKey.CollectionCard.ShortName}|{cardId}";
                    typeLabel = DefaultCardType; // question
                    break;
            }
            return (artifactKey, ownerKey, typeLabel);
        }

        /// <summary>
        /// Emits the card's edges to its data sources — the source database and the source
        /// table(s). Every target is checked against what was actually emitted, so no edge
        /// points at a missing child.
        /// </summary>
        private (int tables, int sources) ProcessDataSources(string cardUniqueId, List<MetabaseRelation> relations, JObject rawCard)
        {
            var tables = 0;
            var sources = 0;

            var queryNode = rawCard["dataset_query"] as JObject;

            var referencedDatabaseId = queryNode?["database"]?.ToString();

            if (IsId(referencedDatabaseId))
            {
                var databaseKey = $"{MetabaseEntityKey.Database.ShortName}|{referencedDatabaseId}";

                if (ProcessedDatabases.Contains(databaseKey))
                {
                    relations.Add(new MetabaseRelation
                    {
                        FromObjectKey = cardUniqueId,
                        Name = "core_metabase_from_database",
                        ToObjectKey = databaseKey
                    });
                }
            }

            // The set is ordinal by default, so table ids match exactly as written.
            var emitted = new HashSet<string>();

            // table_id is the card's primary source table; the dataset_query source-table
            // markers add the rest, deduplicating overlaps.
            var primaryTableId = rawCard["table_id"]?.ToString();
            // The primary table is counted under tables. Extra tables found in the query are
            // counted separately under sources.
            if (IsId(primaryTableId) && TryEmitTableEdge(cardUniqueId, primaryTableId, relations))
            {
                tables++;
                emitted.Add(primaryTableId);
            }

            if (queryNode is JObject source)
            {
                var found = new HashSet<string>();
                CollectSourceTableIds(source, found);

                foreach (var tableId in found)
                {
                    // The emitted set keeps the primary table from being edged a second time when
                    // the query names it too.
                    if (!emitted.Contains(tableId) && TryEmitTableEdge(cardUniqueId, tableId, relations))
                    {
                        sources++;
                        emitted.Add(tableId);
                    }
                }
            }

            return (tables, sources);
        }

        // True when the target table was emitted (edge added); false when it was
        // skipped because the tables sweep never emitted that id.
        private bool TryEmitTableEdge(string cardUniqueId, string tableId, List<MetabaseRelation> relations)
        {
            var tableKey = $"{MetabaseEntityKey.Table.ShortName}|{tableId}";

            if (!ProcessedTables.Contains(tableKey))
            {
                return false;
            }

            relations.Add(new MetabaseRelation
            {
                FromObjectKey = cardUniqueId,
                Name = "core_hasDataSource",
                ToObjectKey = tableKey
            });
            return true;
        }

        /// <summary>
        /// Walks a query JSON tree and records every "source-table" id, including the ones
        /// nested under joins.
        /// </summary>
        private static void CollectSourceTableIds(JToken node, HashSet<string> tableIds)
        {
            switch (node)
            {
                case JObject obj:
                    var sourceTable = obj["source-table"];
                    // Only integer or string values are accepted. A nested source query object
                    // under this key is not read as an id but is still walked by the loop below.
                    if (sourceTable != null && (sourceTable.Type == JTokenType.Integer || sourceTable.Type == JTokenType.String))
                    {
                        var id = sourceTable.ToString();
                        if (IsId(id))
                        {
                            tableIds.Add(id);
                        }
                    }

                    foreach (var property in obj.Properties())
                    {
                        CollectSourceTableIds(property.Value, tableIds);
                    }
                    break;
                case JArray arr:
                    foreach (var item in arr)
                    {
                        CollectSourceTableIds(item, tableIds);
                    }
                    break;
            }
        }

        /// <summary>
        /// Emits core_hasDataSource edges from a card to the fields its queries reference
        /// but that no column already covers.
        /// </summary>
        private (int field, int fieldMissing) ProcessCardFieldDependencies(
            string cardUniqueId, JObject rawCard, HashSet<string> columnCoveredFieldIds,
            List<MetabaseRelation> relations)
        {
            var fieldIds = new HashSet<string>(StringComparer.Ordinal);

            if (rawCard["dataset_query"] is JObject datasetQuery)
            {
                CollectFieldRefIds(datasetQuery, fieldIds);
            }

            // The legacy query is scanned in addition to dataset_query. Ids found in both are
            // merged by the set.
            if (ParseLegacyQuery(rawCard["legacy_query"]) is JObject legacyQuery)
            {
                CollectFieldRefIds(legacyQuery, fieldIds);
            }

            var edges = 0;
            var missing = 0;

            foreach (var fieldId in OrderFieldIds(fieldIds))
            {
                // These fields already have an edge from one of the card's columns, so the
                // card-level edge would only repeat it.
                if (columnCoveredFieldIds.Contains(fieldId))
                {
                    continue; // already edged from the owning result_metadata column
                }

                var fieldKey = $"{MetabaseEntityKey.Field.ShortName}|{fieldId}";

                if (!ProcessedFields.Contains(fieldKey))
                {
                    missing++;
                    continue;
                }

                relations.Add(new MetabaseRelation
                {
                    FromObjectKey = cardUniqueId,
                    Name = "core_hasDataSource",
                    ToObjectKey = fieldKey
                });
                edges++;
            }

            return (edges, missing);
        }

        /// <summary>
        /// Records every field id referenced in the query tree. Join conditions and
        /// "source-field" hints are skipped.
        /// </summary>
        private static void CollectFieldRefIds(JToken node, HashSet<string> fieldIds)
        {
            switch (node)
            {
                case JObject obj:
                    foreach (var property in obj.Properties())
                    {
                        // Join conditions and "source-field" hints are not walked, so the fields
                        // they name are not recorded as card dependencies.
                        var skipped = property.Name == "condition" || property.Name == "conditions" || property.Name == "source-field";
                        if (!skipped)
                        {
                            CollectFieldRefIds(property.Value, fieldIds);
                        }
                    }
                    break;
                case JArray arr:
                    // The array is also walked after its id is read, so references nested inside
                    // it are collected as well.
                    var fieldId = TryReadFieldRefId(arr);
                    if (fieldId != null)
                    {
                        fieldIds.Add(fieldId);
                    }

                    foreach (var item in arr)
                    {
                        CollectFieldRefIds(item, fieldIds);
                    }
                    break;
            }
        }

        /// <summary>
        /// The field id of a field reference array (slot 1 before slot 2), or null.
        /// </summary>
        private static string TryReadFieldRefId(JArray array)
        {
            // The tag must be a string field-reference tag and at least one argument must follow
            // it. Anything shorter yields null.
            if (array.Count < 2
                || array[0] == null
                || array[0].Type != JTokenType.String
                || !MetabaseCardColumn.IsFieldRefTag(array[0].ToString()))
            {
                return null;
            }

            if (array[1] != null && array[1].Type == JTokenType.Integer)
            {
                return array[1].ToString();
            }

            if (array.Count > 2 && array[2] != null && array[2].Type == JTokenType.Integer)
            {
                return array[2].ToString();
            }

            return null;
        }

        // Numeric ids in numeric order, anything else last, ties broken ordinally.
        private static IEnumerable<string> OrderFieldIds(IEnumerable<string> ids)
        {
            // Sorting makes the order of edges the same on every run. For example, "10", "9" and
            // "x" come out as 9, 10, x rather than in string order.
            return ids
                .OrderBy(x => long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : long.MaxValue)
                .ThenBy(x => x, StringComparer.Ordinal);
        }

        /// <summary>
        /// The card's query stages, outermost first: the reversed "stages" array when present,
        /// otherwise the "query" (or legacy query) and its chain of nested source queries.
        /// </summary>
        private static List<JObject> ResolveQueryStages(JObject rawCard)
        {
            var datasetQuery = rawCard["dataset_query"] as JObject;

            if (datasetQuery?["stages"] is JArray stageArray)
            {
                // Entries in "stages" that are not objects are dropped. The list is reversed so
                // index 0 is the last stage in the array, matching the outermost-first order of
                // the source-query chain.
                return stageArray.OfType<JObject>().Reverse().ToList();
            }

            // The legacy query is used only when dataset_query has no "query" object.
            var query = datasetQuery?["query"] as JObject
                        ?? ParseLegacyQuery(rawCard["legacy_query"])?["query"] as JObject;

            var stages = new List<JObject>();
            // The chain is followed through nested "source-query" objects and capped at 64 stages.
            // That bounds the loop even if the nesting is extremely deep.
            for (var stage = query; stage != null && stages.Count < 64; stage = stage["source-query"] as JObject)
            {
                stages.Add(stage);
            }
            return stages;
        }

        /// <summary>
        /// Collects the field ids a derived column depends on: an aggregation reference is
        /// resolved against the first stage with aggregations, an expression reference against
        /// the named expression.
        /// </summary>
        private void CollectDerivedFieldIds(JToken fieldRef, List<JObject> stages, HashSet<string> fieldIds)
        {
            if (!(fieldRef is JArray reference) || reference.Count <= 1 || stages.Count == 0)
            {
                return;
            }

            var tag = reference[0] != null && reference[0].Type == JTokenType.String ? reference[0].ToString() : null;

            if (MetabaseCardColumn.IsAggregationTag(tag))
            {
                // Only the first stage that carries an aggregation array is searched, whether or
                // not it has any clauses. With stages ordered outermost first, that is the
                // outermost aggregating stage.
                var aggregationStage = stages.FirstOrDefault(x => x["aggregation"] is JArray);
                var clause = aggregationStage == null
                    ? null
                    : FindAggregationClause((JArray)aggregationStage["aggregation"], reference);

                if (clause != null)
                {
                    CollectClauseFieldIds(clause, aggregationStage, stages, fieldIds, new HashSet<string>(), 0);
                }
                return;
            }

            if (MetabaseCardColumn.IsExpressionTag(tag))
            {
                var name = ReadRefName(reference);
                if (name != null)
                {
                    ResolveExpression(name, stages[0], stages, fieldIds, new HashSet<string>(), 0);
                }
            }
        }

        /// <summary>
        /// The aggregation clause an aggregation reference points at, by index or by uuid.
        /// </summary>
        private static JToken FindAggregationClause(JArray aggregations, JArray reference)
        {
            // Only slots 1 and 2 are probed, and the first integer or string found decides the
            // lookup. An integer outside the aggregation list gives null instead of trying the
            // other slot.
            for (var slot = 1; slot < Math.Min(reference.Count, 3); slot++)
            {
                var value = reference[slot];

                if (value != null && value.Type == JTokenType.Integer)
                {
                    var index = value.Value<int>();
                    if (index < 0 || index >= aggregations.Count)
                    {
                        return null;
                    }
                    return aggregations[index];
                }

                if (value != null && value.Type == JTokenType.String)
                {
                    var uuid = value.ToString();
                    // A uuid matches the clause whose options object, at position 1, has an equal
                    // "lib/uuid".
                    return aggregations.FirstOrDefault(a =>
                        a is JArray clause
                        && clause.Count > 1
                        && clause[1] is JObject options
                        && string.Equals(options["lib/uuid"]?.ToString(), uuid, StringComparison.Ordinal));
                }
            }
            return null;
        }

        // The first string in slot 1 or 2 of a reference.
        private static string ReadRefName(JArray reference)
        {
            for (var slot = 1; slot < Math.Min(reference.Count, 3); slot++)
            {
                if (reference[slot] != null && reference[slot].Type == JTokenType.String)
                {
                    return reference[slot].ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a named expression, looking in the given stage first and then in the
        /// other stages; each name is resolved at most once.
        /// </summary>
        private void ResolveExpression(string name, JObject stage, List<JObject> stages, HashSet<string> fieldIds, HashSet<string> visited, int metricDepth)
        {
            // The visited set is shared across one derived column's walk, so expressions that
            // refer to each other in a cycle end instead of recursing forever. It also means a
            // name reached twice is only traced the first time.
            if (!visited.Add(name))
            {
                return;
            }

            // The given stage is tried first, then every other stage in list order. This lets a
            // reference resolve to an expression defined in an inner stage. The first stage that
            // defines the name wins.
            foreach (var candidate in new[] { stage }.Concat(stages.Where(x => !ReferenceEquals(x, stage))))
            {
                var expression = FindExpression(candidate, name);
                if (expression != null)
                {
                    CollectClauseFieldIds(expression, candidate, stages, fieldIds, visited, metricDepth);
                    return;
                }
            }
        }

        // Expressions come either as a name-keyed object or as an array of clauses
        // carrying their name in "lib/expression-name".
        private static JToken FindExpression(JObject stage, string name)
        {
            switch (stage["expressions"])
            {
                case JObject byName:
                    return byName[name];
                case JArray list:
                    return list.FirstOrDefault(e =>
                        e is JArray clause
                        && clause.Count > 1
                        && clause[1] is JObject options
                        && string.Equals(options["lib/expression-name"]?.ToString(), name, StringComparison.Ordinal));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Walks a clause and records the field ids it reaches, following expression
        /// references and metric references.
        /// </summary>
        private void CollectClauseFieldIds(JToken node, JObject stage, List<JObject> stages, HashSet<string> fieldIds, HashSet<string> visitedExpressions, int metricDepth)
        {
            switch (node)
            {
                case JArray clause:
                    var tag = clause.Count > 0 && clause[0] != null && clause[0].Type == JTokenType.String
                        ? clause[0].ToString()
                        : null;

                    // Field references are read before the tag checks so they end the walk at the
                    // leaf. Their option maps are never scanned, which keeps ids nested in options
                    // from being added.
                    var fieldId = TryReadFieldRefId(clause);
                    if (fieldId != null)
                    {
                        fieldIds.Add(fieldId);
                        return;
                    }

                    // A field reference with no integer id, or an aggregation reference, yields
                    // nothing here and is not descended into.
                    if (MetabaseCardColumn.IsFieldRefTag(tag) || MetabaseCardColumn.IsAggregationTag(tag))
                    {
                        return;
                    }

                    if (MetabaseCardColumn.IsExpressionTag(tag))
                    {
                        var name = ReadRefName(clause);
                        if (name != null)
                        {
                            ResolveExpression(name, stage, stages, fieldIds, visitedExpressions, metricDepth);
                        }
                        return;
                    }

                    if (MetabaseCardColumn.IsMetricTag(tag))
                    {
                        CollectMetricFieldIds(clause, fieldIds, metricDepth);
                        return;
                    }

                    // Any other operator clause is walked element by element, so its arguments are
                    // searched for field, expression and metric references.
                    foreach (var item in clause)
                    {
                        CollectClauseFieldIds(item, stage, stages, fieldIds, visitedExpressions, metricDepth);
                    }
                    break;
                case JObject obj:
                    foreach (var property in obj.Properties())
                    {
                        CollectClauseFieldIds(property.Value, stage, stages, fieldIds, visitedExpressions, metricDepth);
                    }
                    break;
            }
        }

        /// <summary>
        /// Follows a metric reference into the referenced metric card's first aggregation,
        /// up to five metrics deep.
        /// </summary>
        private void CollectMetricFieldIds(JArray reference, HashSet<string> fieldIds, int metricDepth)
        {
            // The depth cap stops metric chains from recursing without end. With the top-level
            // call at depth 0, at most five metric cards are entered in sequence.
            if (metricDepth >= MetricResolutionMaxDepth)
            {
                return;
            }

            // The metric id is the first integer in slot 1 or 2. A reference holding only a string
            // there is not followed.
            var metricId = reference.Skip(1).Take(2).FirstOrDefault(t => t != null && t.Type == JTokenType.Integer);
            if (metricId == null || !_rawCardsById.TryGetValue(metricId.ToString(), out var metricCard))
            {
                return;
            }

            // A card found by id counts only when its type is the metric type, compared
            // case-insensitively. Any other card ends the trace at this reference.
            if (!string.Equals(metricCard["type"]?.ToString(), MetricCardType, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var metricStages = ResolveQueryStages(metricCard);
            var aggregationStage = metricStages.FirstOrDefault(x => x["aggregation"] is JArray aggregation && aggregation.Count > 0);
            if (aggregationStage == null)
            {
                return;
            }

            // A fresh visited set is used because expression names are local to the metric card's
            // own stages. Only the metric's first aggregation clause is followed, and the depth is
            // raised by one.
            CollectClauseFieldIds(((JArray)aggregationStage["aggregation"])[0], aggregationStage, metricStages, fieldIds, new HashSet<string>(), metricDepth + 1);
        }

        private async Task LogDerivedLineageOutcome(int derivedColumns, int derivedColumnEdges, int cardsWithFieldDependencies, int cardFieldEdges, int unscannedFieldRefs)
        {
            // The setting is reported as inactive when card columns are off, because derived
            // lineage only runs while columns are processed.
            var derivedLineage = !_settings.EmitDerivedColumnLineage
                ? "off"
                : _settings.EmitCardColumns ? "on" : "on (inactive: EmitCardColumns=false)";

            var message = "Metabase derived lineage: EmitDerivedColumnLineage=" + derivedLineage + " "
                          + $"derivedColumnsResolved={derivedColumns} derivedColumnEdges={derivedColumnEdges}; "
                          + "EmitCardFieldDependencies=" + (_settings.EmitCardFieldDependencies ? "on" : "off") + " "
                          + $"cardsWithFieldDependencies={cardsWithFieldDependencies} cardFieldEdges={cardFieldEdges}; "
                          + $"unscannedFieldRefsSkipped={unscannedFieldRefs}";

            _logger.LogInformation(message);
            // The same message goes to both the application log and the ingestion log.
            await IngestionLogInfo(message);
        }
    }
}
