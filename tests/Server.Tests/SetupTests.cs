/*
 * Integration tests of the client setup endpoints: the JSON tracker settings download under
 * /ui-api/setup and the XML one under /ui-api/setup-obsolete, each with a checkUser query. The
 * tests post form fields as an administrator, then check both the file handed out and what a later
 * GET returns as the stored setup. One test switches the global authentication type and restores
 * it in a finally block, because all tests of the class share the fixture's server.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class SetupFixture : ServerFixture;

public class SetupTests(SetupFixture server) : IClassFixture<SetupFixture>
{
    /// <summary>
    /// Turns alternating names and values into form pairs. It expects an even count, because a
    /// trailing name has no value to index.
    /// </summary>
    private static FormUrlEncodedContent Form(params string[] pairs) =>
        new(pairs.Chunk(2).Select(p => KeyValuePair.Create(p[0], p[1])));

    [Fact]
    public async Task SetupDownloadCarriesTheClientsTokenAndIsStored()
    {
        // The tracker user exists and is unlocked, so the download can carry a token that signs
        // in.
        await server.CreateUserAsync("tracker@example.com");
        var admin = await server.ClientAsync();

        // The URL's surrounding spaces must be trimmed, and the username in different case must
        // still find the user.
        var response = await admin.PostAsync("/ui-api/setup", Form("DataFolderOption", "custom", "DataFolder", @"D:\mt",
            "ServerUrl", " http://127.0.0.1:5104 ", "ClientUsername", "Tracker@example.com"));
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());

        Assert.Contains("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal(@"D:\mt", (string)file["paths"]!["dataDir"]);
        Assert.Equal("http://127.0.0.1:5104", (string)file["server"]!["url"]);
        Assert.Null(file["server"]!["password"]);
        Assert.Equal("forbid", (string)file["_override"]);
        var tracker = server.CreateClient();
        // The token from the file is used on its own, from a client with no other sign-in, and
        // must open the API.
        tracker.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)file["server"]!["accessToken"]);
        Assert.Equal(HttpStatusCode.OK, (await tracker.GetAsync("/ui-api/license")).StatusCode);
        // GET returns the same token as the stored setup, which shows the download was saved.
        var stored = JObject.Parse(await admin.GetStringAsync("/ui-api/setup"));
        Assert.Equal((string)file["server"]!["accessToken"], (string)stored["server"]!["accessToken"]);
    }

    [Fact]
    public async Task CheckUserAnswersByTheUsersState()
    {
        await server.CreateUserAsync("ready@example.com");
        var userService = server.Get<UserService>();
        await userService.CreateUserAsync(userService.CreateUserSource("locked@example.com", lockSecret: "lock"), default);
        var admin = await server.ClientAsync();
        // An unlocked user answers Success, a user created but not yet unlocked answers
        // ChangePassword, and unknown or empty names answer Invalid. Names match regardless of
        // case.
        async Task<string> Check(string name) => await admin.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name));

        Assert.Equal("\"Success\"", await Check("Ready@example.com"));
        Assert.Equal("\"ChangePassword\"", await Check("locked@example.com"));
        Assert.Equal("\"Invalid\"", await Check("nobody@example.com"));
        Assert.Equal("\"Invalid\"", await Check(""));
        // The obsolete check answers a bare boolean, which is false here for an unknown
        // domain-style name.
        Assert.Equal("false", await admin.GetStringAsync(@"/ui-api/setup-obsolete/checkUser?clientUsername=DOM%5Cbob&clientPassword=x&updateClientPassword=true"));
        var settings = server.Get<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("authentication.type", AuthenticationType.Windows);
            await updater.CommitAsync(default);
        }
        // Deleting the whole authentication section in finally returns the shared server to its
        // own sign-in even when the assertion fails, so later tests of the class don't run under
        // Windows authentication.
        try
        {
            Assert.Equal("\"Invalid\"", await Check(@"DOM\bob"));
        }
        finally
        {
            using var updater = await settings.GetUpdaterForGlobalScopeAsync(default);
            updater.Delete("authentication");
            await updater.CommitAsync(default);
        }
    }

    [Fact]
    public async Task ObsoleteSetupKeepsPasswordsProtectedAndHandsOutXml()
    {
        var admin = await server.ClientAsync();
        string[] form = ["licenseType", "trial", "serverUrl", "http://127.0.0.1:5104",
            "loadTagsFromServerOption", "approved", "dataFolderOption", "custom", "dataFolder", @"D:\mt",
            "trackingScheduleEnabled", "true", "trackingScheduleWeekdays", "1", "trackingScheduleFrom", "8:00", "trackingScheduleTo", "17:30",
            "applicationTracking", "only", "applicationsList", "a.exe\nb.exe", "webSiteTracking", "all",
            "logOnAs", "custom", "clientUsername", @"DOM\bob", "checkForNewVersion", "true"];

        // The first post sets both passwords with their update flags. The second sends other
        // passwords without the flags, and the XML it returns still holds the first ones.
        await admin.PostAsync("/ui-api/setup-obsolete", Form([.. form, "password", "db-pass", "updatePassword", "true", "clientPassword", "client-pass", "updateClientPassword", "true"]));
        var response = await admin.PostAsync("/ui-api/setup-obsolete", Form([.. form, "password", "other", "clientPassword", "other"]));
        var xml = XElement.Parse(await response.Content.ReadAsStringAsync());

        Assert.Equal("db-pass", (string)xml.Element("DatabasePassword"));
        Assert.Equal("client-pass", (string)xml.Element("Server")!.Element("Password"));
        Assert.Equal("Approved", (string)xml.Element("Server")!.Element("ApproveTagsType"));
        // The XML answer normalises values: 8:00 becomes 08:00, approved becomes Approved, and the
        // newline-separated application list becomes one element per name.
        Assert.Equal("08:00", (string)xml.Descendants("From").Single());
        Assert.Equal(["a.exe", "b.exe"], xml.Element("TrackingLists")!.Element("ProcessWhitelist")!.Elements().Select(e => e.Value));
        // Neither password's text appears in settings.json, and GET returns both as null while
        // keeping the username and the version check.
        Assert.DoesNotContain("-pass", File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")));
        var stored = JObject.Parse(await admin.GetStringAsync("/ui-api/setup-obsolete"));
        Assert.Null((string)stored["databasePassword"]);
        Assert.Null((string)stored["server"]!["password"]);
        Assert.Equal(@"DOM\bob", (string)stored["server"]!["username"]);
        Assert.True((bool)stored["upgrade"]!["check"]);
    }

    [Fact]
    public async Task OnlyCreateSetupMayAndDemoChangesNothing()
    {
        await server.CreateUserAsync("plain@example.com");
        var plain = await server.ClientAsync("plain@example.com", "password-1");
        var demoUser = await server.CreateUserAsync("demo@example.com");
        await server.Get<ServerRoleDatabase>().AddUserToSystemRoleAsync(SystemRole.Demo, demoUser.UserId, default);
        var demo = await server.ClientAsync("demo@example.com", "password-1");
        var admin = await server.ClientAsync();

        // For both endpoints a plain user is refused reading, posting and checking. A demo user
        // gets a file built from its own form, but the administrator's GET shows that this form
        // isn't stored.
        foreach (var path in new[] { "/ui-api/setup", "/ui-api/setup-obsolete" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync(path)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsync(path, Form("ServerUrl", "http://plain"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync(path + "/checkUser?clientUsername=admin@example.com")).StatusCode);
            var answer = await demo.PostAsync(path, Form("serverUrl", "http://demo", "licenseType", "trial",
                "loadTagsFromServerOption", "all", "applicationTracking", "all", "webSiteTracking", "all"));
            Assert.Contains("http://demo", await answer.Content.ReadAsStringAsync());
            Assert.DoesNotContain("http://demo", await admin.GetStringAsync(path));
        }
        // For a demo user both checks answer success, even for a name that doesn't exist.
        Assert.Equal("\"Success\"", await demo.GetStringAsync("/ui-api/setup/checkUser?clientUsername=nobody"));
        Assert.Equal("true", await demo.GetStringAsync("/ui-api/setup-obsolete/checkUser?clientUsername=nobody"));
    }
}
