using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.ManicTime.Plugins.TagCombinationsStore;

/// <summary>The current tenant's stored tag combinations (the global ones without multitenancy).</summary>
public interface ITagCombinationStore
{
    /// <summary>Null when none are stored.</summary>
    Task<StoredTagCombinations> GetAsync(CancellationToken cancellationToken);

    /// <summary>Null when none are stored.</summary>
    Task<string> GetETagAsync(CancellationToken cancellationToken);

    Task SaveAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken);
}
