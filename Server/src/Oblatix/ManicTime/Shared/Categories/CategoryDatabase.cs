using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Reporting;

namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A group of a server folder: activities of that group type whose key is Key.</summary>
public record CategoryGroup(ReportGroupType GroupType, string Key);

/// <summary>A server folder, e.g. "productive" or "unproductive".</summary>
public record Category(string Name, CategoryGroup[] Groups);

public interface ICategoryDatabase
{
    Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);
}

/// <summary>The server folders, kept in categories.json in the data folder.</summary>
public class CategoryDatabase(DataFolder dataFolder) : ICategoryDatabase
{
    private readonly JsonFile<List<Category>> _file = new(dataFolder, "categories.json");

    public Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken) =>
        Task.FromResult(_file.Read(c => c.Where(x => x.Name == categoryName).SelectMany(x => x.Groups ?? []).ToArray()));
}
