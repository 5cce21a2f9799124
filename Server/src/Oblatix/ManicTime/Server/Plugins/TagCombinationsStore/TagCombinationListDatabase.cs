/*
 * Reads and writes each tenant's tag combination list in one JSON file whose keys are tenant keys.
 * Reads go through the cache, which loads from the file only on a miss. Deletes write the file and
 * then drop the cache entry. The tenant key comes from the current user context each call, so it
 * must be called within the right user's context.
 */
using Oblatix.ManicTime.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The stored tag combination lists, kept in tagcombinations.json in the data folder by tenant:
/// "global" without multitenancy, else the id of the user whose context is current.
/// </summary>
public class TagCombinationListDatabase(
    DataFolder dataFolder,
    IMultitenancySettings multitenancySettings,
    IUserAccessor userAccessor,
    TagCombinationsCache cache) : ITagCombinationStore
{
    private const string GlobalKey = "global";
    private readonly JsonFile<Dictionary<string, StoredTagCombinations>> _file = new(dataFolder, "tagcombinations.json");

    /// <summary>
    /// Null when multitenancy is off or no user is current, and null maps to the global key.
    /// </summary>
    private int? TenantUserId => multitenancySettings.Enabled ? userAccessor.User?.UserId : null;

    public Task<StoredTagCombinations> GetAsync(CancellationToken cancellationToken)
    {
        var userId = TenantUserId;
        // The cache is keyed by the nullable user id; a tenant with no stored list yields null.
        return Task.FromResult(cache.GetOrAdd(userId, () => _file.Read(lists => lists.GetValueOrDefault(Key(userId)))));
    }

    /// <summary>
    /// Null when no list is stored for the tenant.
    /// </summary>
    public async Task<string> GetETagAsync(CancellationToken cancellationToken) => (await GetAsync(cancellationToken).ConfigureAwait(false))?.ETag;

    public Task SaveAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
    {
        var userId = TenantUserId;
        // Replaces the tenant's whole entry rather than merging.
        _file.Write(lists => lists[Key(userId)] = tagCombinations);
        return Task.CompletedTask;
    }

    public Task DeleteForUserAsync(int userId, CancellationToken cancellationToken) => DeleteAsync(userId);

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteAsync(TenantUserId);

    private Task DeleteAsync(int? userId)
    {
        _file.Write(lists => lists.Remove(Key(userId)));
        // Invalidated after the write so the next GetAsync reloads from the file.
        cache.InvalidateCache(userId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: user 7 gives "7"; null gives "global".
    /// </summary>
    private static string Key(int? userId) => userId?.ToString() ?? GlobalKey;
}
