using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The real server on a temporary data folder, with its first administrator (user 1). Files written
/// with Write before the first request are there when it starts. All hosts of a run share one set of
/// cipher keys, since the ciphers are static.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>
{
    public const string Admin = "admin@example.com", AdminPassword = "secret-1";
    private static readonly string Keys = Path.Combine(Directory.CreateTempSubdirectory("server-keys").FullName, "cipherKeys.json");
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("server-tests").FullName;

    public ServerFixture()
    {
        if (File.Exists(Keys))
            File.Copy(Keys, Path.Combine(DataFolder, "cipherKeys.json"));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataFolder", DataFolder);
        builder.UseSetting("Administrator:Username", Admin);
        builder.UseSetting("Administrator:Password", AdminPassword);
    }

    protected override IHost CreateHost(IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        if (!File.Exists(Keys))
            File.Copy(Path.Combine(DataFolder, "cipherKeys.json"), Keys);
        return host;
    }

    public void Write(string file, string json) => File.WriteAllText(Path.Combine(DataFolder, file), json);

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>Invites and unlocks a user of the server's own sign-in, as the first administrator is.</summary>
    public async Task<ServerUser> CreateUserAsync(string username, string password = "password-1")
    {
        var userService = Get<UserService>();
        await userService.CreateUserAsync(userService.CreateUserSource(username, username, lockSecret: "lock"), default);
        return await userService.UnlockUserAsync(userService.CreateUserSource(username, username, password, "token-" + username, "cookie", "lock"), default);
    }

    public async Task<string> TokenAsync(string username = Admin, string password = AdminPassword)
    {
        var response = await CreateClient().PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "password", ["username"] = username, ["password"] = password }));
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
    }

    public async Task<HttpClient> ClientAsync(string username = Admin, string password = AdminPassword)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(username, password));
        return client;
    }
}

[CollectionDefinition(nameof(ServerCollection))]
public class ServerCollection : ICollectionFixture<ServerFixture>;
