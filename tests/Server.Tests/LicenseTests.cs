/*
 * Integration tests of the licence endpoints on a server of their own: storing a trial, storing a
 * key that doesn't validate, and refusing changes from anyone but an administrator. Each test
 * reads the result back through GET /ui-api/license, through settings.json in the data folder, or
 * through UserService's seat checks. The view is empty on a fresh store and also after the made-up
 * key is stored, so the empty-view assertions hold whichever order the tests run in.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Server.Users;

namespace Server.Tests;

/// <summary>Its own server, since these tests change the stored licence.</summary>
public class LicenseTests(LicenseTests.Fixture server) : IClassFixture<LicenseTests.Fixture>
{
    public class Fixture : ServerFixture;

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Fails the test unless the view answers 200, then returns the raw body, which is an empty
    /// string when no licence resolves.
    /// </summary>
    private async Task<string> ViewAsync(HttpClient client)
    {
        var response = await client.GetAsync("/ui-api/license");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task TrialIsStoredAndViewedAndGivesNoSeats()
    {
        // No new user is allowed before any licence, and a stored trial doesn't change that: it
        // has no quantity, and a user created under it comes back archived.
        var client = await server.ClientAsync();
        var userService = server.Get<UserService>();
        Assert.Equal("", await ViewAsync(client));
        Assert.False(await userService.IsAllowedNewUserAsync(default));

        await client.PostAsync("/ui-api/license", Json("{\"licenseType\":\"trial\"}"));

        var view = JObject.Parse(await ViewAsync(client));
        Assert.Equal("trial", (string)view["licenseType"]);
        Assert.Null((int?)view["quantity"]);
        Assert.Contains("\"EMPTY\"", File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")));
        Assert.False(await userService.IsAllowedNewUserAsync(default));
        Assert.False(await userService.IsUserCountBelowLicenseLimitAsync(default));
        Assert.True((await userService.CreateUserAsync(userService.CreateUserSource("seat@example.com", lockSecret: "x"), default)).Archived);
    }

    [Fact]
    public async Task MadeUpKeyIsInvalidAndStoredResolvesToNothing()
    {
        var client = await server.ClientAsync();

        // The check endpoint rejects the key with "Invalid", yet posting the key still stores it
        // as name:key. Only the view, which resolves the stored key, comes back empty.
        var check = JObject.Parse(await client.GetStringAsync("/ui-api/license/check?licenseName=Someone&licenseKey=ABCDEFGHIJKLMNOPQRSTUVWXYZ"));
        await client.PostAsync("/ui-api/license", Json("{\"licenseType\":\"license\",\"licenseName\":\"Someone\",\"licenseKey\":\"ABCDEF\"}"));

        Assert.Equal("Invalid", (string)check["errorMessage"]);
        Assert.Contains("Someone:ABCDEF", File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")));
        Assert.Equal("", await ViewAsync(client));
    }

    [Fact]
    public async Task OnlyAdministratorsChangeTheLicence()
    {
        var demo = await server.CreateUserAsync("demo@example.com");
        await server.Get<ServerRoleDatabase>().AddUserToSystemRoleAsync(SystemRole.Demo, demo.UserId, default);
        await server.CreateUserAsync("user@example.com");
        // The snapshot is taken after the users are created, so the final comparison covers only
        // the licence posts that follow.
        var before = File.ReadAllText(Path.Combine(server.DataFolder, "settings.json"));
        var user = await server.ClientAsync("user@example.com", "password-1");

        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ui-api/license", Json("{\"licenseType\":\"trial\"}"))).StatusCode);
        // A non-administrator is refused the change but may still call the check and the view, and
        // this user's check answer has no error message.
        Assert.Null((string)JObject.Parse(await user.GetStringAsync("/ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]);
        Assert.Equal("", await ViewAsync(user));
        var demoClient = await server.ClientAsync("demo@example.com", "password-1");
        await demoClient.PostAsync("/ui-api/license", Json("{\"licenseType\":\"license\",\"licenseName\":\"x\",\"licenseKey\":\"y\"}"));
        // Neither the demo user's post nor an administrator's post of the unknown type "other" may
        // change a single character of settings.json.
        await (await server.ClientAsync()).PostAsync("/ui-api/license", Json("{\"licenseType\":\"other\"}"));
        Assert.Equal(before, File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")));
    }
}
