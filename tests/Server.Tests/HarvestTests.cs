/*
 * Integration tests of the Harvest plug-in against the stub Harvest API. The fixture starts the
 * stub on its own loopback port and rewrites the stub's JSON data file for each test. It stores
 * Harvest settings whose secrets go through the server's ISecretProtector, and reads back the tag
 * combinations the updater writes to tagcombinations.json. The tests drive
 * HarvestTagCombinationsUpdater directly and check the stored tags, when a refresh saves, the
 * merge of recently changed projects, per-tenant storage and the scheduler's timer.
 */
using System.Reflection;
using ManicTime.Server.Plugins.Harvest.DataAccess;
using ManicTime.Server.Plugins.Harvest.Settings;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Plugins.Scheduler;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

/// <summary>The server with the Harvest stub on a loopback port of its own, serving a data file that the tests write.</summary>
public class HarvestFixture : ServerFixture
{
    /// <summary>
    /// A fresh temporary folder is made for each fixture, so each fixture has its own stub data
    /// file.
    /// </summary>
    private readonly string _stubFile = Path.Combine(Directory.CreateTempSubdirectory("harvest-stub").FullName, "harvest.json");
    private readonly WebApplication _stub;

    public HarvestFixture()
    {
        // The stub reads this file on every request, so it is written, with an empty project list,
        // before the stub can be called.
        WriteStub("");
        // Port 0 lets the system pick a free port; the real address is read from _stub.Urls once
        // the stub has started.
        _stub = HarvestApi.Stub.Build(["--urls=http://127.0.0.1:0", "--DataFile=" + _stubFile]);
        // A constructor cannot await, so it blocks until the stub is listening.
        _stub.StartAsync().Wait();
    }

    public string TagCombinationsFile => Path.Combine(DataFolder, "tagcombinations.json");

    /// <summary>
    /// The client id, secret, refresh token and account id here are the values the stub checks, and
    /// they match those ConfigureAsync stores.
    /// </summary>
    public void WriteStub(params string[] projects) => File.WriteAllText(_stubFile,
        $$"""{"clientId":"cid","clientSecret":"cs","refreshToken":"rt","accountId":"7","projects":[{{string.Join(",", projects)}}]}""");

    /// <summary>The Harvest settings as a user writes them, the secrets protected by the server's ISecretProtector.</summary>
    public async Task ConfigureAsync(bool withSecret = true)
    {
        var secretProtector = Get<ISecretProtector>();
        var url = _stub.Urls.First();
        using var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        // Both base URLs point at the stub, which serves the token call and the API paths on one
        // host. With withSecret false the client secret is null, which is the case where the
        // scheduler test expects no timer.
        updater.Set("harvest.configuration", new { clientId = "cid", clientSecret = withSecret ? secretProtector.Protect("cs") : null, idBaseUrl = url, apiBaseUrl = url });
        updater.Set("harvest.adminUser", new { accountId = "7", refreshToken = secretProtector.Protect("rt") });
        updater.Set("harvest.settings", new { startingTags = new[] { "Harvest", "Client" } });
        // Multitenancy is switched off so that the global harvest.adminUser is the one used; the
        // multitenancy test changes this.
        updater.Set("multitenancy.enabled", false);
        await updater.CommitAsync(default);
    }

    public async Task<HarvestTagCombinationsUpdater> UpdaterAsync()
    {
        // The settings are written again on every call, which undoes changes an earlier test made.
        await ConfigureAsync();
        return Get<HarvestTagCombinationsUpdater>();
    }

    /// <summary>The stored combinations in the data folder, each as its tags joined by '|'; null without the file.</summary>
    public string[] Stored() => File.Exists(TagCombinationsFile)
        ? JObject.Parse(File.ReadAllText(TagCombinationsFile))["global"]!["TagCombinations"]!.Select(c => string.Join("|", c["Tags"]!)).ToArray()
        : null;

    public override async ValueTask DisposeAsync()
    {
        await _stub.DisposeAsync();
        await base.DisposeAsync();
    }
}

public class HarvestTests(HarvestFixture server) : IClassFixture<HarvestFixture>
{
    /// <summary>
    /// Two days old, so these projects fall outside the last-hour window of
    /// UpdateHarvestProjectForLastHourAsync.
    /// </summary>
    private static readonly string Old = DateTimeOffset.UtcNow.AddDays(-2).ToString("O");

    /// <summary>
    /// Every project has user 501 assigned, which shows up in each combination's CustomData.
    /// </summary>
    private static string Project(long id, string name, string updatedAt, params string[] tasks) =>
        $$"""{"id":{{id}},"name":"{{name}}","updatedAt":"{{updatedAt}}","tasks":[{{string.Join(",", tasks)}}],"users":[501]}""";

    private static string Item(long id, string name) => $$"""{"id":{{id}},"name":"{{name}}"}""";

    private void WriteTwoProjects() => server.WriteStub(
        Project(1001, "Website", Old, Item(11, "Design"), Item(12, "Development")),
        Project(1002, "Mobile", Old, Item(12, "Development"), Item(13, "Testing")));

    [Fact]
    public async Task RefreshStoresEachProjectsTasksAfterTheStartingTags_OneRunAtATime()
    {
        var updater = await server.UpdaterAsync();
        WriteTwoProjects();

        // Started without awaiting. A second call made while it runs answers false at once, and
        // the first call answers true when done.
        var running = updater.UpdateHarvestTasksAsync();
        Assert.False(await updater.UpdateHarvestTasksAsync());
        Assert.True(await running);

        // Each combination is the starting tags, then the project name, then the task name
        // followed by [projectId/taskId]. Task 12 appears under both projects.
        Assert.Equal(new[]
        {
            "Harvest|Client|Website|Design [1001/11]", "Harvest|Client|Website|Development [1001/12]",
            "Harvest|Client|Mobile|Development [1002/12]", "Harvest|Client|Mobile|Testing [1002/13]"
        }, server.Stored());
        var customData = JObject.Parse(File.ReadAllText(server.TagCombinationsFile))["global"]!["TagCombinations"]![0]!["CustomData"]!;
        Assert.Equal("""{"projectId":1001,"taskId":11,"userIds":[501]}""", (string)customData);
    }

    [Fact]
    public async Task RefreshSavesOnlyWhenTheETagChanges()
    {
        var updater = await server.UpdaterAsync();
        WriteTwoProjects();
        await updater.UpdateHarvestTasksAsync();
        // Deleting the file makes a later save visible. With unchanged stub data the next refresh
        // writes nothing, and only changed data brings the file back.
        File.Delete(server.TagCombinationsFile);

        await updater.UpdateHarvestTasksAsync();
        Assert.Null(server.Stored());

        server.WriteStub(Project(1001, "Website", Old, Item(11, "Design")));
        await updater.UpdateHarvestTasksAsync();
        Assert.Equal(new[] { "Harvest|Client|Website|Design [1001/11]" }, server.Stored());
    }

    [Fact]
    public async Task InitAlwaysSaves_LastHourMergesChangedProjectsOverTheStoredOnes()
    {
        var updater = await server.UpdaterAsync();
        WriteTwoProjects();
        await updater.UpdateHarvestTasksAsync();
        File.Delete(server.TagCombinationsFile);
        // Init saves even though the data has not changed since the last refresh.
        await updater.InitStoredTagCombinationForTenantAsync();
        Assert.Equal(4, server.Stored().Length);

        File.Delete(server.TagCombinationsFile);
        // No project changed within the last hour, so nothing is saved.
        await updater.UpdateHarvestProjectForLastHourAsync();
        Assert.Null(server.Stored());

        server.WriteStub(
            Project(1001, "Website", Old, Item(11, "Renamed")),
            Project(1002, "Mobile", DateTimeOffset.UtcNow.ToString("O"), Item(14, "Docs"), Item(13, "QA")));
        // Only Mobile, updated now, is fetched: task 13 is renamed to QA and task 14 is added,
        // while the stored Development entry stays. Website keeps its stored tasks even though the
        // stub renamed one and the file was deleted. So the merge starts from the combinations the
        // server holds, not from the file.
        await updater.UpdateHarvestProjectForLastHourAsync();
        Assert.Equal(new[]
        {
            "Harvest|Client|Website|Design [1001/11]", "Harvest|Client|Website|Development [1001/12]",
            "Harvest|Client|Mobile|Development [1002/12]", "Harvest|Client|Mobile|QA [1002/13]", "Harvest|Client|Mobile|Docs [1002/14]"
        }, server.Stored());
    }

    [Fact]
    public async Task WithMultitenancyEachUserWithARefreshTokenGetsTheirOwn()
    {
        var updater = await server.UpdaterAsync();
        WriteTwoProjects();
        var user = await server.CreateUserAsync("tenant@example.com");
        var settings = server.Get<GlobalAppSettings>();
        // Multitenancy is turned on and the global admin user cleared, so only the new user's own
        // settings carry a refresh token.
        using (var global = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            global.Set("multitenancy.enabled", true);
            global.Set("harvest.adminUser", null);
            await global.CommitAsync(default);
        }
        using (var own = await settings.GetUpdaterAsync(SettingsScopesFactory.Create(user.UserId), null, default))
        {
            own.Set("harvest.adminUser", new { accountId = "7", refreshToken = server.Get<ISecretProtector>().Protect("rt") });
            await own.CommitAsync(default);
        }

        await updater.UpdateHarvestTasksAsync();

        var stored = JObject.Parse(File.ReadAllText(server.TagCombinationsFile));
        // Combinations are stored under the user's id as the key, and nothing is stored under "1".
        Assert.Equal(4, stored[user.UserId.ToString()]!["TagCombinations"]!.Count());
        Assert.Null(stored["1"]);
    }

    [Fact]
    public async Task StartArmsTheTimerOnlyWithAClientSecret_StopEndsIt()
    {
        var scheduler = server.Get<IPluginScheduler>();
        // This reads the private fields _taskScheduler and AsyncTaskScheduler._pending by name, so
        // renaming either one breaks the test. A null _pending means no run is armed.
        var timer = typeof(HarvestTagCombinationsScheduler).GetField("_taskScheduler", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(scheduler);
        object Pending() => typeof(AsyncTaskScheduler).GetField("_pending", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(timer);
        Assert.Null(Pending());

        await server.ConfigureAsync(withSecret: false);
        scheduler.Start();
        Assert.Null(Pending());

        await server.ConfigureAsync();
        scheduler.Start();
        Assert.NotNull(Pending());
        await scheduler.Stop();
        // After Stop, _pending holds a CancellationTokenSource that has been cancelled.
        Assert.True(((CancellationTokenSource)Pending()).IsCancellationRequested);
    }
}
