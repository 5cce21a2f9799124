/*
 * Builds the stored tag combinations from Harvest projects and their task assignments and writes
 * them to the tag combination store, clearing the tag combinations cache first.
 * UpdateHarvestTasksAsync rebuilds once per tenant user, or once globally, when a Harvest admin
 * refresh token exists. It skips the write when the content hash (ETag) matches the stored one.
 * InitStoredTagCombinationForTenantAsync forces a save by comparing against no ETag.
 * UpdateHarvestProjectForLastHourAsync merges recently active projects into what is already
 * stored. Tag lists come from CreateTagList, which reads the Harvest settings again on each call.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using ManicTime.Server.Plugins.Harvest.DataAccess.Models;
using ManicTime.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Server.Plugins.Harvest.DataAccess;

public class HarvestTagCombinationsUpdater
{
    private readonly ILogger<HarvestTagCombinationsUpdater> _logger;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly UserContextFactory _userContextFactory;
    private readonly ISecretProtector _secretProtector;

    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly ITagCombinationStore _tagCombinationStore;
    private readonly IUserAccessor _userAccessor;
    private readonly DataProvider _dataProvider;

    /// <summary>
    /// Shared by every UpdateHarvestTasksAsync call on this instance, and its boolean result is
    /// what the caller receives.
    /// </summary>
    private readonly SingleInstanceTask _updaterSingleInstanceTask;

    public HarvestTagCombinationsUpdater(
        ILogger<HarvestTagCombinationsUpdater> logger,
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IUserDatabase userDatabase,
        IUserContextScopeFactory userContextScopeFactory,
        UserContextFactory userContextFactory,
        ISecretProtector secretProtector,
        TagCombinationsCache tagCombinationsCache,
        ITagCombinationStore tagCombinationStore,
        IUserAccessor userAccessor,
        DataProvider dataProvider)
    {
        _logger = logger;
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _userDatabase = userDatabase;
        _userContextScopeFactory = userContextScopeFactory;
        _userContextFactory = userContextFactory;
        _secretProtector = secretProtector;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationStore = tagCombinationStore;
        _userAccessor = userAccessor;
        _dataProvider = dataProvider;

        _updaterSingleInstanceTask = new SingleInstanceTask();
    }

    public Task<bool> UpdateHarvestTasksAsync(CancellationToken cancellationToken = default)
    {
        return _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateHarvestServicesAsync(cancellationToken));
    }

    public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
    {
        // A null old ETag never equals the computed one, so a result is saved whenever Harvest
        // settings exist.
        var tagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
        if (tagCombinations != null)
        {
            await SaveTagCombinationsAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UpdateHarvestProjectForLastHourAsync(CancellationToken cancellationToken = default)
    {
        // Read with CancellationToken.None, so the caller's token does not stop this read.
        var storedTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
        // Existing entries are keyed by the project and task ids stored in their CustomData JSON.
        // Two entries with the same pair make ToDictionary throw, and a null store result starts
        // from an empty map.
        var tagCombinationsByIds = storedTagCombinations != null ? storedTagCombinations.TagCombinations.ToDictionary(x =>
    {
        var customData = JsonSerializer.Deserialize<HarvestTagCombinationCustomData>(x.CustomData, JsonOptions.Default);
        return new ProjectTaskIdsKey(customData.ProjectId, customData.TaskId);
    }) : new Dictionary<ProjectTaskIdsKey, StoredTagCombination>();

        var anyNewData = false;
        var projects = await _dataProvider.GetProjectsWithUsersAndTasksForLastHourAsync(cancellationToken).ConfigureAwait(false);
        foreach (var project in projects)
        {
            foreach (var task in project.Assignments)
            {
                var projectTaskIdsKey = new ProjectTaskIdsKey(project.Id, task.Id);

                // The indexer assignment replaces a stored entry for the same project and task, or
                // adds a new one. Entries for projects not returned for the last hour are kept as
                // they were.
                tagCombinationsByIds[projectTaskIdsKey] = new StoredTagCombination(
                    CreateTagList(project.Name, project.Id, task.Name, task.Id).ToList(),
                    null,
                    new HarvestTagCombinationCustomData(project.Id, task.Id, project.Users.Select(x => x.Id).ToArray()).ToDotNetJson(JsonOptions.Default));
            }

            // Set for each returned project, even one with no assignments, so any returned project
            // leads to a save.
            anyNewData = true;
        }
        if (anyNewData)
        {
            // Sorting by key gives a fixed order before the list is hashed into the ETag and
            // saved.
            var tagCombination = tagCombinationsByIds
                .OrderBy(c => c.Key)
                .Select(x => x.Value)
                .ToArray();

            var eTag = CreateETag(tagCombination);

            var newProjects = new StoredTagCombinations(tagCombination, null, eTag);

            await SaveTagCombinationsAsync(newProjects, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DoUpdateHarvestServicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Updating Harvest tasks started.");

            // In multitenant mode each user from the user database is processed inside its own
            // context scope, with settings scoped to its id. Users without an admin refresh token
            // are skipped without ending the loop.
            if (_multitenancySettings.Enabled)
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                var usersMap = users.ToDictionary(x => x.UserId);

                foreach (var user in usersMap)
                {
                    var userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken).ConfigureAwait(false);
                    using (_userContextScopeFactory.Create(userContext))
                    {
                        var mainSettings = _appSettings.GetSnapshot(SettingsScopesFactory.Create(user.Key));
                        var adminUser = mainSettings.GetHarvestAdminUser(_secretProtector);
                        if (adminUser?.RefreshToken == null)
                            continue;
                        await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                var mainSettings = _appSettings.GetSnapshot();
                var adminUser = mainSettings.GetHarvestAdminUser(_secretProtector);
                if (adminUser?.RefreshToken == null)
                    return;
                await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when the update throws, so each start message is paired with an end
            // message.
            _logger.LogInformation("Updating Harvest services ended.");
        }
    }

    private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
    {
        // Comparing against the stored ETag means an unchanged project list causes no write and no
        // cache invalidation.
        var eTag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
        var newTagCombinations = await GetNewTagCombinationsAsync(eTag, cancellationToken).ConfigureAwait(false);
        if (newTagCombinations == null)
        {
            return;
        }
        await SaveTagCombinationsAsync(newTagCombinations, cancellationToken).ConfigureAwait(false);
    }

    private async Task<StoredTagCombinations> GetNewTagCombinationsAsync(
        string oldETag,
        CancellationToken cancellationToken = default)
    {
        // Projects are fetched before the settings check, so the data provider is called even when
        // settings are absent and null is returned.
        var projects = await _dataProvider.GetProjectsWithUsersAndTasksAsync(cancellationToken).ConfigureAwait(false);
        var combinations = new List<StoredTagCombination>();
        
        var harvestSettings = _appSettings.GetSnapshot()
                            .GetHarvestSettings();

        if (harvestSettings == null)
        {
            return null;
        }

        foreach (var project in projects)
        {
            foreach (var task in project.Assignments)
            {
                // One combination is added per project assignment, so projects without assignments
                // contribute nothing. A null Users list gives null user ids in the custom data.
                combinations.Add(new StoredTagCombination(
                    CreateTagList(project.Name, project.Id, task.Name, task.Id).ToList(),
                    null,
                    new HarvestTagCombinationCustomData(project.Id, task.Id, project.Users?.Select(x => x.Id).ToArray()).ToDotNetJson(JsonOptions.Default)));
            }
        }

        // The combinations keep the data provider's order, so an equal project list in a different
        // order produces a different ETag.
        var newETag = CreateETag(combinations);
        if (newETag.Equals(oldETag))
        {
            return null;
        }

        return new StoredTagCombinations(combinations, null, newETag);
    }

    private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
    {
        // The base64 hash of the JSON form is wrapped in double quotes, as an HTTP entity tag is,
        // and equal JSON gives equal ETags.
        return $"\"{HashHelper.GetHashAsBase64String(tagCombinations.ToJson())}\"";
    }

    private Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
    {
        // The cache is cleared before the save. In multitenant mode the current user's id from the
        // accessor is passed, and otherwise null is passed.
        _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);

        return _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken);
    }

    private IEnumerable<string> CreateTagList(string projectName, long projectId, string taskName, long taskId)
    {
        // Settings are read again on each call, so one rebuild reads them once per assignment.
        var harvestSettings = _appSettings.GetSnapshot()
                            .GetHarvestSettings();

        // With no Harvest settings the sequence is empty.
        if (harvestSettings != null)
        {
            // Example: StartingTags ["Billable"] and project "Web" give "Billable", then "Web",
            // then the FormatTag result for the project id, task id and task name.
            if (!harvestSettings.StartingTags.IsNullOrEmpty())
            {
                foreach (var tag in harvestSettings.StartingTags)
                {
                    yield return tag;
                }
            }
            yield return projectName;
            yield return HarvestTagFormatter.FormatTag(projectId, taskId, taskName);
        }
    }
}
