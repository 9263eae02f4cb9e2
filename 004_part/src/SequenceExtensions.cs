using System;
using System.Collections.Generic;
using System.Linq;

public static class SequenceExtensions
{
    /// <summary>
    /// The first item of each key, in the order they come.
    /// </summary>
    public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> key)
    {
        var seen = new HashSet<TKey>();
        return source.Where(item => seen.Add(key(item)));
    }

    /// <summary>
    /// Items whose key stands in keys come first, in the order of keys; the rest follow in their
    /// own order.
    /// </summary>
    public static IEnumerable<T> OrderByKeysOf<T, TOrder, TKey>(IEnumerable<T> source, IEnumerable<TOrder> keys,
        Func<T, TKey> sourceKey, Func<TOrder, TKey> orderKey)
    {
        var positions = new Dictionary<TKey, int>();
        foreach (var k in keys.Select(orderKey))
        {
            if (!positions.ContainsKey(k))
            {
                positions[k] = positions.Count;
            }
        }
        // OrderBy is stable, so items with the same position keep their order.
        return source.OrderBy(item => positions.TryGetValue(sourceKey(item), out var p) ? p : positions.Count);
    }

    public static IEnumerable<T> Prepend<T>(IEnumerable<T> source, T item)
    {
        return new[] { item }.Concat(source);
    }
}
