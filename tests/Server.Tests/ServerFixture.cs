using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

/// <summary>The real server on a temporary data folder, with its first administrator.</summary>
public class ServerFixture : WebApplicationFactory<Program>
{
    public const string Admin = "admin@example.com", AdminPassword = "secret-1";
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("server-tests").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataFolder", DataFolder);
        builder.UseSetting("Administrator:Username", Admin);
        builder.UseSetting("Administrator:Password", AdminPassword);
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
