/*
 * Adds a null-skipping collection insert and a full outer join that pairs both sequences' items
 * per key, using default for a missing side.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torlatro.Ingestion.Shared.Extensions;

public static class CollectionExtensions
{
    public static void AddIfNotNull<T>(this ICollection<T> collection, T value)
    {
        if (value != null)
        {
            collection.Add(value);
        }
    }

    public static IEnumerable<TResult> FullOuterJoin<TA, TB, TKey, TResult>(this IEnumerable<TA> a, IEnumerable<TB> b, Func<TA, TKey> selectKeyA, Func<TB, TKey> selectKeyB,
        Func<TA?, TB?, TKey, TResult> projection, IEqualityComparer<TKey>? cmp = null)
    {
        cmp ??= EqualityComparer<TKey>.Default;
        var alookup = a.ToLookup(selectKeyA, cmp);
        var blookup = b.ToLookup(selectKeyB, cmp);

        var keys = new HashSet<TKey>(alookup.Select(p => p.Key), cmp);
        keys.UnionWith(blookup.Select(p => p.Key));

        // Duplicate keys give a cross product: a keys 1,1,2 and b keys 2,3 yield two rows for key
        // 1 with default b, one for 2, and one for 3 with default a.
        var join = from key in keys
                   from xa in alookup[key].DefaultIfEmpty()
                   from xb in blookup[key].DefaultIfEmpty()
                   select projection(xa, xb, key);

        return join;
    }
}
