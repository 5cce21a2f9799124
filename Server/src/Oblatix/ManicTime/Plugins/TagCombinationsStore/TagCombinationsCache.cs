using System.Collections.Concurrent;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.ManicTime.Plugins.TagCombinationsStore;

/// <summary>Stored tag combinations as last read, by tenant user id (null without multitenancy).</summary>
public class TagCombinationsCache
{
    private readonly ConcurrentDictionary<int, StoredTagCombinations> _byTenant = new();

    public StoredTagCombinations GetOrAdd(int? userId, Func<StoredTagCombinations> read) => _byTenant.GetOrAdd(userId ?? 0, _ => read());

    public void InvalidateCache(int? userId) => _byTenant.TryRemove(userId ?? 0, out _);
}
