/*
 * Checks that LruCache, with a budget of 10 measured by string length, evicts the least recently
 * read entry once an add would go over budget.
 */
using CompanionDock;
using Xunit;

public class LruCacheTests
{
    [Fact]
    public void EvictsLeastRecentlyUsedPastBudget()
    {
        var cache = new LruCache<string, string>(10, value => value.Length);
        cache.Add("a", "aaaa");
        cache.Add("b", "bbbb");
        Assert.True(cache.TryGet("a", out _));
        // Reading "a" made "b" the oldest, so adding "c" (4+4+4 = 12 > 10) evicts "b" and leaves 8
        // used.
        cache.Add("c", "cccc");
        Assert.True(cache.TryGet("a", out var a));
        Assert.Equal("aaaa", a);
        Assert.False(cache.TryGet("b", out _));
        Assert.Equal(8, cache.Used);
    }
}
