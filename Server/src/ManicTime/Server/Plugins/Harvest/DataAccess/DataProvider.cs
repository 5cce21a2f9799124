/*
 * Reads the Harvest settings of the current scope, unprotects their secrets and trades the admin
 * user's refresh token for an access token. It then reads every page of the project list, and for
 * each project every page of its task assignments and of its user assignments. The results are
 * flattened into HarvestProject records. All requests run one after another and share one static
 * HttpClient and one set of snake_case JSON options. Each call to either public method fetches a
 * new access token first.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ManicTime.Server.Plugins.Harvest.DataAccess.Models;
using ManicTime.Server.Plugins.Harvest.Settings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Server.Plugins.Harvest.DataAccess;

/// <summary>
/// The HTTP client of Harvest's API v2: an access token from the admin user's refresh token, then
/// every page of the projects and of each project's task and user assignments. The base URLs, the
/// OAuth client and the admin user come from the settings of the current scope.
/// </summary>
public class DataProvider(GlobalAppSettings appSettings, ISecretProtector secretProtector)
{
    /// <summary>
    /// This client is shared by all instances and calls, so the bearer token and account id go on
    /// each HttpRequestMessage rather than on the client's default headers.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Lower snake_case maps AccessToken to access_token and Id to id, both for the token response
    /// and for every list item, including the nested HarvestTask and HarvestUser.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCase = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public Task<IReadOnlyList<HarvestProject>> GetProjectsWithUsersAndTasksAsync(CancellationToken cancellationToken) =>
        GetProjectsAsync(null, cancellationToken);

    /// <summary>Only the projects Harvest says were updated in the last hour.</summary>
    public Task<IReadOnlyList<HarvestProject>> GetProjectsWithUsersAndTasksForLastHourAsync(CancellationToken cancellationToken) =>
        GetProjectsAsync(DateTime.UtcNow.AddHours(-1), cancellationToken);

    /// <summary>
    /// A null updatedSince reads every project. For P project pages and per-project assignment
    /// pages T and U, a call makes 1 + P + the sum of (T + U) requests.
    /// </summary>
    private async Task<IReadOnlyList<HarvestProject>> GetProjectsAsync(DateTime? updatedSince, CancellationToken cancellationToken)
    {
        // One snapshot supplies both the OAuth client and the admin user, so they are read from
        // the same settings state.
        var snapshot = appSettings.GetSnapshot();
        var configuration = snapshot.GetHarvestConfiguration(secretProtector);
        var adminUser = snapshot.GetHarvestAdminUser(secretProtector);
        var api = new Api(
            configuration.ApiBaseUrl.TrimEnd('/') + "/v2/",
            adminUser.AccountId,
            await GetAccessTokenAsync(configuration, adminUser.RefreshToken, cancellationToken).ConfigureAwait(false));
        // The cut-off is UTC, so the literal Z is accurate. EscapeDataString turns its colons into
        // %3A.
        var projectsQuery = updatedSince == null ? "" : "updated_since=" + Uri.EscapeDataString(updatedSince.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));

        var projects = new List<HarvestProject>();
        // Only the project list is narrowed by updated_since; each returned project's task and
        // user assignments are always read in full.
        foreach (var project in await GetAllPagesAsync<ProjectJson>(api, "projects", projectsQuery, "projects", cancellationToken).ConfigureAwait(false))
        {
            var tasks = await GetAllPagesAsync<TaskAssignmentJson>(api, $"projects/{project.Id}/task_assignments", "", "task_assignments", cancellationToken).ConfigureAwait(false);
            var users = await GetAllPagesAsync<UserAssignmentJson>(api, $"projects/{project.Id}/user_assignments", "", "user_assignments", cancellationToken).ConfigureAwait(false);
            projects.Add(new HarvestProject(project.Id, project.Name, tasks.Select(x => x.Task).ToArray(), users.Select(x => x.User).ToArray()));
        }
        return projects;
    }

    private static async Task<string> GetAccessTokenAsync(HarvestConfiguration configuration, string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsync(
            configuration.IdBaseUrl.TrimEnd('/') + "/api/v2/oauth2/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["refresh_token"] = refreshToken,
                ["client_id"] = configuration.ClientId,
                ["client_secret"] = configuration.ClientSecret,
                ["grant_type"] = "refresh_token"
            }),
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws and ends the whole read; nothing is retried.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<TokenJson>(SnakeCase, cancellationToken).ConfigureAwait(false)).AccessToken;
    }

    /// <summary>Reads the list named listName from each page, following next_page to the end.</summary>
    private static async Task<List<T>> GetAllPagesAsync<T>(Api api, string path, string query, string listName, CancellationToken cancellationToken)
    {
        var items = new List<T>();
        // Paging starts at page 1 and continues while next_page is a number. If page 3 answers
        // next_page null, three requests are made.
        for (int? page = 1; page != null;)
        {
            // With an empty query this gives "projects?page=1"; otherwise it gives
            // "projects?updated_since=...&page=2".
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{api.BaseUrl}{path}?{query}{(query == "" ? "" : "&")}page={page}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", api.AccessToken);
            request.Headers.Add("Harvest-Account-Id", api.AccountId);
            request.Headers.UserAgent.ParseAdd("HarvestTagCombinations");
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // If a page lacks the listName property, GetProperty throws and the read fails.
            items.AddRange(json.RootElement.GetProperty(listName).Deserialize<List<T>>(SnakeCase));
            page = json.RootElement.TryGetProperty("next_page", out var next) && next.ValueKind == JsonValueKind.Number ? next.GetInt32() : null;
        }
        return items;
    }

    private record Api(string BaseUrl, string AccountId, string AccessToken);

    private record TokenJson(string AccessToken);

    private record ProjectJson(long Id, string Name);

    private record TaskAssignmentJson(HarvestTask Task);

    private record UserAssignmentJson(HarvestUser User);
}
