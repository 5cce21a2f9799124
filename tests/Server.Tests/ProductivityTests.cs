/*
 * Integration tests of the productivity score request over a fixed two-day range. Before the
 * server starts, the fixture writes categories, one team and activity timelines into the data
 * folder, then creates the users that own them. Each test posts the request and compares each
 * user's score with Score(productive, unproductive), taken over the hours left after the filters.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

/// <summary>
/// Users 2 and 3 have hours of the categories' keys on 2024-03-04/05; user 4 has none. Team 1 holds user 3.
/// </summary>
public class ProductivityFixture : ServerFixture, IAsyncLifetime
{
    public ProductivityFixture()
    {
        // Only application and tag groups are categorised, and the mail key is in neither
        // category, so its hour counts as neither productive nor unproductive.
        Write("categories.json", """
            [{"Name": "productive", "Groups": [{"GroupType": "Applications", "Key": "code"}, {"GroupType": "Tags", "Key": "project"}]},
             {"Name": "unproductive", "Groups": [{"GroupType": "Applications", "Key": "games"}]}]
            """);
        Write("teams.json", """[{"Id": 1, "Name": "B", "Members": [{"Type": 0, "ObjectId": 3}]}]""");
        // Edge cases: one code activity runs past midnight at the end of the To day, one lies
        // before From, and a ComputerUsage timeline has group keys but no group type.
        Write("timelines.json", """
            [{"TimelineKey": "a-apps", "OwnerId": 2, "SchemaName": "ManicTime/Applications", "Activities": [
                {"Start": "2024-03-04T09:00:00", "End": "2024-03-04T12:00:00", "Name": "Editor", "GroupKey": "code"},
                {"Start": "2024-03-04T13:00:00", "End": "2024-03-04T14:00:00", "Name": "Chess", "GroupKey": "games"},
                {"Start": "2024-03-04T14:00:00", "End": "2024-03-04T15:00:00", "Name": "Mail", "GroupKey": "mail"},
                {"Start": "2024-03-05T23:00:00", "End": "2024-03-06T01:00:00", "Name": "Editor", "GroupKey": "code"}]},
             {"TimelineKey": "a-tags", "OwnerId": 2, "SchemaName": "ManicTime/Tags", "Activities": [
                {"Start": "2024-03-04T15:00:00", "End": "2024-03-04T16:00:00", "Name": "Project", "GroupKey": "project"}]},
             {"TimelineKey": "b-apps", "OwnerId": 3, "SchemaName": "ManicTime/Applications", "Activities": [
                {"Start": "2024-03-04T10:00:00", "End": "2024-03-04T12:00:00", "Name": "Chess", "GroupKey": "games"},
                {"Start": "2024-03-03T10:00:00", "End": "2024-03-03T12:00:00", "Name": "Editor", "GroupKey": "code"}]},
             {"TimelineKey": "b-usage", "OwnerId": 3, "SchemaName": "ManicTime/ComputerUsage", "Activities": [
                {"Start": "2024-03-04T09:00:00", "End": "2024-03-04T17:00:00", "Name": "Active", "GroupKey": "code"}]}]
            """);
    }

    /// <summary>
    /// These users are created after the administrator and are expected to be users 2, 3 and 4, the
    /// owner and member ids the timelines and team refer to.
    /// </summary>
    public async Task InitializeAsync()
    {
        foreach (var user in new[] { "a@example.com", "b@example.com", "c@example.com" })
            await CreateUserAsync(user);
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class ProductivityTests(ProductivityFixture server) : IClassFixture<ProductivityFixture>
{
    private async Task<Dictionary<string, double>> ScoresAsync(int? teamId, string[] userIds, string hoursOfDay)
    {
        var client = await server.ClientAsync();
        var body = JsonConvert.SerializeObject(new
            { from = "2024-03-04", to = "2024-03-05", userIds, teamId, groupBy = 0, daysOfWeek = "", hoursOfDay });
        var response = await client.PostAsync("/ui-api/requests/GetProductivityScoreForUsersRequest", new StringContent(body, Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // Names are matched case-insensitively, so the test holds whichever casing the serializer
        // writes.
        return JObject.Parse(text).GetValue("scores", StringComparison.OrdinalIgnoreCase)!
            .ToDictionary(s => (string)Value(s, "id"), s => (double)Value(s, "score"));
    }

    private static JToken Value(JToken item, string name) => ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Productive hours weighted by their share of all categorised hours, for example Score(5, 1) =
    /// 25 / 6 ≈ 4.17, Score(0, 2) = 0 and Score(1, 1) = 0.5.
    /// </summary>
    private static double Score(double productive, double unproductive) => productive * productive / (productive + unproductive);

    [Fact]
    public async Task EachUserWithHoursGetsTheScoreOfTheirProductiveAndUnproductiveHours()
    {
        var scores = await ScoresAsync(null, [], "");

        // User 2: code 3 h + 1 h of the night up to the end of the To day, the project tag 1 h; games 1 h.
        // User 3: games only (code is before From, the computer-usage timeline isn't a group type's).
        Assert.Equal(["2", "3"], scores.Keys.Order());
        Assert.Equal(Score(5, 1), scores["2"], 9);
        Assert.Equal(0, scores["3"]);
    }

    /// <summary>
    /// Hours 9 and 13 leave user 2 one code hour and one chess hour, giving Score(1, 1) = 0.5, and
    /// leave user 3 nothing, so user 3 drops out. Team 1 alone gives user 3's two games hours,
    /// which score 0. Hour 11 with team 1 and user 2 covers both users: user 2's code hour scores 1
    /// and user 3's games hour scores 0.
    /// </summary>
    [Theory]
    [InlineData(null, "", "9,13", "2:0.5")]
    [InlineData(1, "", "", "3:0")]
    [InlineData(1, "2", "11", "2:1|3:0")]
    public async Task HoursOfDayTeamAndUserIdsNarrowTheHours(int? teamId, string userIds, string hoursOfDay, string expected)
    {
        // RemoveEmptyEntries turns "" into an empty array, which, as in the first test, filters no
        // user out.
        var scores = await ScoresAsync(teamId, userIds.Split(',', StringSplitOptions.RemoveEmptyEntries), hoursOfDay);

        // The invariant culture keeps 0.5 written with a dot on any machine.
        Assert.Equal(expected, string.Join("|", scores.OrderBy(s => s.Key).Select(s => $"{s.Key}:{s.Value.ToString(CultureInfo.InvariantCulture)}")));
    }
}
