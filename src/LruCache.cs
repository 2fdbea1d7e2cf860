/*
 * Keeps values in a dictionary of linked-list nodes ordered from most to least recently used.
 * TryGet moves a hit to the front, and Add charges each value's cost and evicts from the back
 * until Used fits the budget.
 */
namespace CompanionDock;

/// <summary>
/// LRU cache bounded by the total charged cost of its entries rather than by their count.
/// </summary>
public sealed class LruCache<TKey, TValue> where TKey : notnull
{
    readonly long budget;
    readonly Func<TValue, long> cost;

    /// <summary>Charged cost currently retained.</summary>
    public long Used { get; private set; }

    public int Count => map.Count;

    readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Cost)>> map = new();
    readonly LinkedList<(TKey Key, TValue Value, long Cost)> order = new();

    public LruCache(long budget, Func<TValue, long> cost)
    {
        this.budget = budget;
        this.cost = cost;
    }

    public bool TryGet(TKey key, out TValue value)
    {
        if (map.TryGetValue(key, out var node))
        {
            order.Remove(node);
            order.AddFirst(node); // most recently used
            value = node.Value.Value;
            return true;
        }
        value = default!;
        return false;
    }

    public void Add(TKey key, TValue value)
    {
        // Replacing a key first refunds the old entry's cost, so re-adding never double-charges.
        if (map.Remove(key, out var old)) { order.Remove(old); Used -= old.Value.Cost; }

        var entry = (key, value, Cost: cost(value));
        map[key] = order.AddFirst(entry);
        Used += entry.Cost;

        // The newest entry always stays, even when it alone exceeds the budget.
        while (Used > budget && order.Count > 1)
        {
            // With a budget of 100 holding a 60-cost entry, adding a 50-cost entry makes Used 110,
            // so the 60 is evicted and Used drops to 50; a lone 150-cost entry stays.
            var last = order.Last!.Value;
            order.RemoveLast();
            map.Remove(last.Key);
            Used -= last.Cost;
        }
    }
}
