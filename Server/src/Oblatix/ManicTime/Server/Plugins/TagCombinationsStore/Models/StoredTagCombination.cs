namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

/// <summary>One tag combination offered to users: its tags in order and a plug-in's own data.</summary>
public record StoredTagCombination(IReadOnlyList<string> Tags, string Description, string CustomData);

/// <summary>A tenant's stored tag combinations and the ETag of their content.</summary>
public record StoredTagCombinations(IReadOnlyList<StoredTagCombination> TagCombinations, string Description, string ETag);
