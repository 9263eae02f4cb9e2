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

    /// <summary>
    /// The largest value, or the default for an empty sequence.
    /// </summary>
    public static T MaxOrDefault<T>(IEnumerable<T> source)
    {
        return source.DefaultIfEmpty().Max();
    }

    /// <summary>
    /// The first item with the smallest key.
    /// </summary>
    public static T MinBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> key)
    {
        return source.OrderBy(key).First();
    }

    /// <summary>
    /// The first item with the largest key.
    /// </summary>
    public static T MaxBy<T, TKey>(IEnumerable<T> source, Func<T, TKey> key)
    {
        return source.OrderByDescending(key).First();
    }
}
