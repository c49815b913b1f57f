using Torlatro.Ingestion.Core.Provider.Providers.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

/// <summary>
/// One column a Metabase saved card (question / model / metric) carries — extracted from the card row's
/// <c>result_metadata</c> JSON (Metabase's own FE type carries field refs inline: <c>["field", 123, {...}]</c>
/// for native fields, <c>["expression", "name"]</c> for formula refs, <c>["aggregation", i]</c> for agg
/// slots). <see cref="SourceFieldId"/> is a logical pointer (Metabase &#8594; Metabase), NOT a relation tuple.
/// </summary>
public sealed class MetabaseCardColumn : IRowable
{
    /// <summary>
    /// Discriminator constants for <see cref="FieldRefKind"/>. String constants (rather than a closed enum)
    /// keep them directly insertable as custom-tag values.
    /// </summary>
    public const string KindFieldId = "field_id";
    public const string KindFieldName = "field_name";
    public const string KindExpression = "expression";
    public const string KindNone = "none";

    /// <summary>Field-ref tags Metabase emits across versions / reader paths (plain and keyword form).</summary>
    private static readonly string[] FieldRefTags = ["field", ":field", "field-id", ":field-id"];

    /// <summary>Derived-column tags Metabase emits.</summary>
    private static readonly string[] KnownDerivedTags = ["expression", ":expression", "aggregation", ":aggregation"];

    /// <summary>
    /// Length ceiling for the sanitized name token.
    /// </summary>
    internal const int MaxSafeNameLength = 200;

    /// <summary>Length of the disambiguation hash.</summary>
    internal const int NameHashLength = 8;

    /// <summary>Exact field-ref tag match (either plain or keyword form).</summary>
    internal static bool IsFieldRefTag(string? tag)
        => tag is not null && Array.Exists(FieldRefTags, t => string.Equals(t, tag, StringComparison.Ordinal));

    /// <summary>Exact known-derived tag match (either plain or keyword form).</summary>
    internal static bool IsKnownDerivedTag(string? tag)
        => tag is not null && Array.Exists(KnownDerivedTags, t => string.Equals(t, tag, StringComparison.Ordinal));

    /// <summary>
    /// Aggregation slots need separate handling from expressions, so this test is kept apart from
    /// the combined derived-tag check.
    /// </summary>
    internal static bool IsAggregationTag(string? tag) => tag == "aggregation" || tag == ":aggregation";

    /// <summary>
    /// Reuses KindExpression for the plain form, so renaming that constant also changes which tags
    /// match here.
    /// </summary>
    internal static bool IsExpressionTag(string? tag) => tag == KindExpression || tag == ":expression";

    /// <summary>
    /// Metric refs are in neither FieldRefTags nor KnownDerivedTags, so callers must test for them
    /// on their own.
    /// </summary>
    internal static bool IsMetricTag(string? tag) => tag == "metric" || tag == ":metric";

    /// <summary>Per-column key <c>&lt;kind&gt;|&lt;card_id&gt;:&lt;sanitized&gt;~&lt;hash&gt;</c>: whitelist-sanitized name token (so the '[', '&quot;', '.', ':', whitespace of formula names can't land in the key) + 8-hex md5 of the RAW name (cross-name uniqueness).</summary>
    public string UniqueId { get; init; } = null!;

    /// <summary>Owning card's bare numeric id.</summary>
    public string ParentKey { get; init; } = null!;

    /// <summary>Column name — empty string legal (expression columns Metabase left nameless).</summary>
    public string Name { get; init; } = null!;

    public string? DisplayName { get; init; }

    public string? BaseType { get; init; }

    public string? SemanticType { get; init; }

    /// <summary>Slot index in the card's column array (reader sequence; Metabase's FE type carries no column position).</summary>
    public int Position { get; init; }

    /// <summary>Discriminator — one of <see cref="KindFieldId"/> / <see cref="KindFieldName"/> / <see cref="KindExpression"/> / <see cref="KindNone"/>.</summary>
    public string FieldRefKind { get; init; } = null!;

    /// <summary>Referenced native field id — LOGICAL pointer (Metabase&#8594;Metabase), not a relation tuple. Present only when FieldRefKind = KindFieldId.</summary>
    public int? SourceFieldId { get; init; }

    /// <summary>
    /// Column order is the upload schema: reordering or inserting an entry shifts every later value
    /// into the wrong catalog column.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        ParentKey,
        Name,
        DisplayName,
        BaseType,
        SemanticType,
        Position,
        FieldRefKind,
        SourceFieldId,
    ];

    /// <summary>
    /// Name fallback so the key suffix can't end on ':' — nameless columns get the display name, or
    /// <c>column_&lt;position&gt;</c> when that is blank too.
    /// </summary>
    internal static string ResolveColumnName(string? name, string? displayName, int position)
    {
        // Whitespace-only names are treated as missing, since they would sanitize to a token of
        // underscores alone.
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // Position keeps fallback names distinct, for example two nameless, display-less columns
        // at slots 3 and 4 become column_3 and column_4.
        return string.IsNullOrWhiteSpace(displayName) ? $"column_{position}" : displayName;
    }

    /// <summary>
    /// Whitelist-sanitised name token for the key. Every character outside [A-Za-z0-9_-] (bracket, quote,
    /// dot, colon, whitespace of formula names) becomes '_'; the result is cut to <see cref="MaxSafeNameLength"/>.
    /// </summary>
    internal static string SanitizeNameToken(string rawName)
    {
        // Capacity is the raw length, since each input char maps to exactly one output char.
        var chars = new StringBuilder(rawName.Length);

        foreach (var c in rawName)
        {
            // Only ASCII letters count as allowed, so accented or other non-ASCII letters also
            // become '_'.
            var ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-';
            chars.Append(ok ? c : '_');
        }

        var token = chars.ToString();
        // The cut applies after sanitizing, so a 250-char name keeps its first 200 tokens, while
        // the hash still covers all 250 raw chars.
        return token.Length <= MaxSafeNameLength ? token : token[..MaxSafeNameLength];
    }

    /// <summary>
    /// 8-hex disambiguation hash: MD5 of the RAW UTF-8 name, first 4 bytes, lowercase (collision
    /// mitigation only).
    /// </summary>
    internal static string NameHash(string rawName)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(rawName)))[..NameHashLength].ToLowerInvariant();

    /// <summary>The bare object key — <c>&lt;kind&gt;|&lt;card_id&gt;:&lt;sanitized&gt;~&lt;hash&gt;</c> — for callers that already hold the row's RAW name. The hash keeps it unique across raw names that sanitize identically (<c>unique_a</c> vs <c>unique:a</c>); the kind prefix keeps it disjoint from dashboard / card keys.</summary>
    internal static string BuildKey(string cardId, string rawName)
        => $"{MetabaseEntityKey.CardColumn.ShortName}|{cardId}:{SanitizeNameToken(rawName)}~{NameHash(rawName)}";

    /// <summary>
    /// Collision-guarded variant for sibling enumerators: the hash is a pure function of the raw name, so
    /// two SAME-NAMED columns on one card produce identical bare keys (SQL allows
    /// <c>SELECT a.id AS id, b.id AS id</c>). The first key claimed wins; later same-name columns get a
    /// numbered sibling key so no column is lost.
    /// </summary>
    internal static string BuildUniqueKey(string cardId, string rawName, HashSet<string> claimedKeys)
    {
        // The set is mutated, so one HashSet must be shared across all columns of a card for the
        // numbering to work.
        var baseKey = BuildKey(cardId, rawName);
        if (claimedKeys.Add(baseKey))
        {
            return baseKey;
        }

        // Numbering starts at 2 so the unsuffixed first key reads as copy 1, for example id, then
        // id~2, then id~3.
        var attempt = 2;
        while (true)
        {
            // The suffix goes after the hash, so a numbered key can't equal another raw name's
            // bare key, whose token always precedes the single '~'.
            var candidate = $"{baseKey}~{attempt}";
            if (claimedKeys.Add(candidate))
            {
                return candidate;
            }

            attempt++;
        }
    }
}
