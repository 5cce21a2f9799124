// A stand-in for the outside Harvest time-tracking service, for local runs and tests: a small web
// app on loopback that serves, from a JSON file read on each request, the few calls of Harvest's
// API v2 that the Harvest plug-in makes: the OAuth token refresh, the projects (also filtered by
// updated_since) and each project's task and user assignments.
// Run: dotnet run --project stubs/HarvestApi [--urls http://127.0.0.1:5180] [--DataFile path]
using System.Collections.Concurrent;
using System.Text.Json;

namespace HarvestApi;

public static class Stub
{
    private static readonly JsonSerializerOptions SnakeCase = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stub's app, not started; tests start it on a loopback port of their own.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5180");
        var app = builder.Build();
        var dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "harvest-data.json");
        var accessTokens = new ConcurrentDictionary<string, bool>();

        StubData Load() => JsonSerializer.Deserialize<StubData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web);

        app.MapPost("/api/v2/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var data = Load();
            if (form["grant_type"] != "refresh_token" || form["client_id"] != data.ClientId
                || form["client_secret"] != data.ClientSecret || form["refresh_token"] != data.RefreshToken)
                return Results.Json(new { error = "invalid_grant" }, SnakeCase, statusCode: 400);
            var accessToken = Guid.NewGuid().ToString("N");
            accessTokens[accessToken] = true;
            return Results.Json(new { access_token = accessToken }, SnakeCase);
        });

        app.MapGet("/v2/projects", (HttpRequest request, DateTimeOffset? updated_since) =>
            Api(request, data => Page(request, "projects", data.Projects
                .Where(p => updated_since == null || p.UpdatedAt >= updated_since)
                .Select(p => new { id = p.Id, name = p.Name }))));

        app.MapGet("/v2/projects/{projectId:long}/task_assignments", (HttpRequest request, long projectId) =>
            Api(request, data => data.Projects.FirstOrDefault(p => p.Id == projectId) is { } project
                ? Page(request, "task_assignments", project.Tasks.Select(t => new { task = t }))
                : Results.Json(new { error = "not_found" }, SnakeCase, statusCode: 404)));

        app.MapGet("/v2/projects/{projectId:long}/user_assignments", (HttpRequest request, long projectId) =>
            Api(request, data => data.Projects.FirstOrDefault(p => p.Id == projectId) is { } project
                ? Page(request, "user_assignments", project.Users.Select(u => new { user = new { id = u } }))
                : Results.Json(new { error = "not_found" }, SnakeCase, statusCode: 404)));

        // An API call needs an access token this stub handed out and the account's id.
        IResult Api(HttpRequest request, Func<StubData, IResult> answer)
        {
            var data = Load();
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            return accessTokens.ContainsKey(token) && request.Headers["Harvest-Account-Id"] == data.AccountId
                ? answer(data)
                : Results.Json(new { error = "invalid_token" }, SnakeCase, statusCode: 401);
        }

        return app;
    }

    /// <summary>One page (page from the query) of a list, and the number of the next page, if any.</summary>
    private static IResult Page<T>(HttpRequest request, string listName, IEnumerable<T> all)
    {
        const int perPage = 2000;
        var items = all.ToList();
        var page = int.TryParse(request.Query["page"], out var number) && number > 0 ? number : 1;
        return Results.Json(new Dictionary<string, object>
        {
            [listName] = items.Skip((page - 1) * perPage).Take(perPage),
            ["next_page"] = page * perPage < items.Count ? page + 1 : null
        }, SnakeCase);
    }
}

/// <summary>The stub's JSON file: the OAuth client, the admin's refresh token, the account and its projects.</summary>
public record StubData(string ClientId, string ClientSecret, string RefreshToken, string AccountId, List<StubProject> Projects);

public record StubProject(long Id, string Name, DateTimeOffset UpdatedAt, List<StubItem> Tasks, List<long> Users);

public record StubItem(long Id, string Name);
