/*
 * Integration tests of sign-in and authorisation on the server shared by ServerCollection. They
 * cover the token endpoint's errors, locked invited users, the 401 answer without a valid token,
 * and rights taken from server roles. The last test starts a second server that reads a copy of
 * users.json before its first request.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

[Collection(nameof(ServerCollection))]
public class SignInTests(ServerFixture server)
{
    /// <summary>
    /// Posts the form from a client without a token and returns the status with the body. The body
    /// must parse as JSON even for errors.
    /// </summary>
    private async Task<(HttpStatusCode, JObject)> PostTokenAsync(params (string, string)[] form)
    {
        var response = await server.CreateClient().PostAsync("/api/token",
            new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Item1, f.Item2))));
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task AdministratorSignsInWithTheTokenOfTheFirstStart()
    {
        var client = await server.ClientAsync();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/ui-api/license")).StatusCode);
        // The administrator created at first start holds exactly one server role.
        var admin = (await server.Get<IUserDatabase>().GetAllUsersAsync(default)).Single(u => u.Username == ServerFixture.Admin);
        Assert.Single(server.Get<ServerRoleDatabase>().GetForUser(admin.UserId));
    }

    [Fact]
    public async Task TokenEndpointRefusesWhatTheCodeRefuses()
    {
        // A missing password gives invalid_request, a grant type other than password gives
        // unsupported_grant_type, a wrong password gives 400 with invalid_grant, and an unknown
        // user also gives invalid_grant.
        Assert.Equal("invalid_request", (string)(await PostTokenAsync(("grant_type", "password"), ("username", ServerFixture.Admin))).Item2["error"]);
        Assert.Equal("unsupported_grant_type", (string)(await PostTokenAsync(("grant_type", "code"), ("username", "a"), ("password", "b"))).Item2["error"]);
        var (status, wrongPassword) = await PostTokenAsync(("grant_type", "password"), ("username", ServerFixture.Admin), ("password", "wrong"));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("invalid_grant", (string)wrongPassword["error"]);
        Assert.Equal("invalid_grant", (string)(await PostTokenAsync(("grant_type", "password"), ("username", "nobody@example.com"), ("password", "b"))).Item2["error"]);
    }

    [Fact]
    public async Task InvitedUserIsLockedUntilUnlocked()
    {
        var userService = server.Get<Oblatix.ManicTime.Server.Users.UserService>();
        // The user is invited with a lock secret but never unlocked, so no password signs in.
        await userService.CreateUserAsync(userService.CreateUserSource("invited@example.com", lockSecret: "lock"), default);

        var (_, answer) = await PostTokenAsync(("grant_type", "password"), ("username", "invited@example.com"), ("password", "any"));

        Assert.Equal("invalid_grant", (string)answer["error"]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Basic abc")]
    [InlineData("Bearer unknown-token")]
    public async Task ApiWithoutAValidTokenAnswers401WithTheTokenLink(string authorization)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/ui-api/license");
        // TryAddWithoutValidation sends the header exactly as given, including the non-Bearer
        // scheme.
        if (authorization != null)
            request.Headers.TryAddWithoutValidation("Authorization", authorization);

        var response = await server.CreateClient().SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);
        // The first link in the body names the token endpoint, with the relation manictime/token.
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]![0]!;
        Assert.Equal("manictime/token", (string)link["rel"]);
        Assert.EndsWith("/api/token", (string)link["href"]);
    }

    [Fact]
    public async Task RightsComeFromTheServerRoles()
    {
        var user = await server.CreateUserAsync("plain@example.com");
        var context = await server.Get<UserContextFactory>().CreateAsync(user, default);
        // First() relies on the administrator being the first stored user.
        var admin = (await server.Get<IUserDatabase>().GetAllUsersAsync(default)).First();
        var adminContext = await server.Get<UserContextFactory>().CreateAsync(admin, default);

        // Rights are checked both on the token built from the server roles and through the API
        // refusing a licence change.
        Assert.False(context.Token.IsAuthorized(Operation.EditSettings));
        Assert.True(adminContext.Token.IsAuthorized(Operation.EditTimelines));
        var client = await server.ClientAsync("plain@example.com", "password-1");
        var refused = await client.PostAsync("/ui-api/license", new StringContent("{\"licenseType\":\"trial\"}", MediaTypeHeaderValue.Parse("application/json")));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }

    [Fact]
    public async Task ExistingUsersAreLeftAloneAtStart()
    {
        var users = await server.Get<IUserDatabase>().GetAllUsersAsync(default);
        // The second server's fresh data folder gets a copy of users.json before anything starts
        // the server; Get then starts it, and the server must keep every user.
        using var restarted = new ServerFixture();
        restarted.Write("users.json", File.ReadAllText(Path.Combine(server.DataFolder, "users.json")));

        Assert.Equal(users.Length, (await restarted.Get<IUserDatabase>().GetAllUsersAsync(default)).Length);
    }
}
