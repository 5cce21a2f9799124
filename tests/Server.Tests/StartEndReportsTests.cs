/*
 * Integration tests of the start/end report requests over the week of 2025-01-06 to 2025-01-12.
 * The fixture writes work-time settings in seconds since midnight, one leave and two
 * computer-usage timelines, then creates the two users. Each test posts a request by name to
 * /ui-api/requests and compares the returned fields as comma-joined strings. All times are
 * seconds, so 31320 is 08:42.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

/// <summary>
/// Work days Mon-Fri, day start 04:00, 8 h expected, presence 09:00-17:00. Week of 2025-01-06:
/// ann (2): Mon 08:00-17:00 (30 min away), Tue 09:30-17:30 (late), Wed on leave, Thu 08:00-16:00
/// (early), Fri 08:00-17:00, Sat 10:00-12:00. bob (3): Mon 07:00-11:00 and 22:00-01:00 (Tue).
/// </summary>
public class StartEndFixture : ServerFixture, IAsyncLifetime
{
    public StartEndFixture()
    {
        Write("settings.json", """{"global":{"workTime":{"dayStart":14400,"expectedWorkTime":28800,"requiredPresenceFrom":32400,"requiredPresenceTo":61200}}}""");
        Write("leaveTypes.json", """[{"Id":1,"Name":"Vacation"}]""");
        Write("leaves.json", """[{"Id":1,"UserId":2,"Date":"2025-01-08","LeaveTypeId":1}]""");
        Write("timelines.json", $$"""
            [{"TimelineKey":"a","OwnerId":2,"SchemaName":"ManicTime/ComputerUsage","Activities":[{{A("06", "08:00", "12:00")}},
              {{A("06", "12:00", "12:30", "Away")}},{{A("06", "12:30", "17:00")}},{{A("07", "09:30", "17:30")}},{{A("09", "08:00", "16:00")}},
              {{A("10", "08:00", "17:00")}},{{A("11", "10:00", "12:00")}}]},
             {"TimelineKey":"b","OwnerId":3,"SchemaName":"ManicTime/ComputerUsage","Activities":[{{A("06", "07:00", "11:00")}},
              {"Start":"2025-01-06T22:00:00","End":"2025-01-07T01:00:00","Name":"Active"}]}]
            """);
    }

    /// <summary>
    /// Builds one activity on the given January 2025 day. The activity that crosses midnight is
    /// written out by hand instead.
    /// </summary>
    private static string A(string day, string from, string to, string name = "Active") =>
        $$"""{"Start":"2025-01-{{day}}T{{from}}:00","End":"2025-01-{{day}}T{{to}}:00","Name":"{{name}}"}""";

    public async Task InitializeAsync()
    {
        await CreateUserAsync("ann@example.com");
        await CreateUserAsync("bob@example.com");
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class StartEndReportsTests(StartEndFixture server) : IClassFixture<StartEndFixture>
{
    private const string Row = "groupId,averageStartTime,averageEndTime,averageActiveTime,averageAwayTime,duration,expectedDuration,"
                               + "daysLateForWork,daysEarlyLeave,expectedStartTime,expectedEndTime,dataExists";
    private const string Header = "averageStartTime,averageEndTime,averageDuration,totalLateForWork,totalEarlyLeave,averageStartTimeOk,"
                                  + "averageEndTimeOk,averageDurationOk,totalLateForWorkOk,totalEarlyLeaveOk,requiredPresenceEnabled,expectedUserWorkHoursEnabled";

    /// <summary>
    /// Each field's value as text in the order of the names, with JSON null written as "null".
    /// </summary>
    private static string Values(JToken token, string names) =>
        string.Join(",", names.Split(',').Select(n => token[n].Type == JTokenType.Null ? "null" : token[n].ToString()));

    private async Task<(HttpStatusCode Status, JObject Body)> PostAsync(string name, object request, string user = ServerFixture.Admin,
        string password = ServerFixture.AdminPassword)
    {
        var client = await server.ClientAsync(user, password);
        var response = await client.PostAsync("/ui-api/requests/" + name,
            new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
        // The body is parsed only on success and is null otherwise.
        return (response.StatusCode, response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync()) : null);
    }

    /// <summary>
    /// A week report from Monday to Sunday. An empty daysOfWeek keeps every day, Saturday included.
    /// </summary>
    private static object Report(string[] userIds, string daysOfWeek = "", int? teamId = null) =>
        new { from = "2025-01-06", to = "2025-01-12", teamId, userIds, groupBy = 0, daysOfWeek };

    /// <summary>
    /// Header start for two users: the daily averages are Mon 27000 (08:00 and 07:00), Tue 34200,
    /// Thu 28800, Fri 28800 and Sat 36000, and 154800 / 5 = 30960.
    /// </summary>
    [Fact]
    public async Task StartEndReportGivesARowPerUserAndTheHeaderOverEveryDate()
    {
        var (status, body) = await PostAsync("StartEndReportsRequest", Report(["2", "3"]));

        // Bob's night activity until 01:00 counts towards Monday, which gives start 07:00 (25200),
        // end 3600, active 4 h + 3 h = 25200 and duration 18 h = 64800.
        Assert.Equal(HttpStatusCode.OK, status);
        // Ann's averages run over her five days with data, Saturday included. Starts 28800, 34200,
        // 28800, 28800 and 36000 average 31320. Durations 32400, 28800, 28800, 32400 and 7200
        // average 25920. Monday's 30 minutes away spread over five days gives 360.
        Assert.Equal(["2,31320,57240,25560,360,25920,28800,1,1,32400,61200,True", "3,25200,3600,25200,0,64800,28800,0,0,32400,61200,True"],
            body["items"].Select(i => Values(i, Row)));
        // Two users: averages of each date's averages, no checks.
        Assert.Equal("30960,60120,29160,null,null,True,True,True,False,False", Values(body["header"],
            "averageStartTime,averageEndTime,averageDuration,totalLateForWork,totalEarlyLeave,averageStartTimeOk,averageEndTimeOk,"
            + "averageDurationOk,requiredPresenceEnabled,expectedUserWorkHoursEnabled"));
    }

    [Fact]
    public async Task OneUsersOwnReportChecksLateAndEarlyDaysAndTheAveragesAgainstTheWorkTime()
    {
        var (status, body) = await PostAsync("StartEndReportsRequest", Report(["2"]), "ann@example.com", "password-1");

        Assert.Equal(HttpStatusCode.OK, status);
        // Alone in the report, ann gets the late and early counts and the checks. Her start of
        // 31320 is before 32400, so the start is ok, while the end of 57240 and the duration of
        // 25920 fall short of 61200 and 28800.
        Assert.Equal("31320,57240,25920,1,1,True,False,False,False,False,True,True", Values(body["header"], Header));
    }

    [Fact]
    public async Task DaysOfWeekFilterKeepsOnlyThoseDays()
    {
        // "2,4" keeps Tuesday and Thursday. Ann's starts of 34200 and 28800 average 31500, and
        // bob, with no data on those days, gets nulls and dataExists False.
        var (_, body) = await PostAsync("StartEndReportsRequest", Report(["2", "3"], "2,4"));

        Assert.Equal(["2,31500,60300,28800,0,28800,28800,1,1,32400,61200,True", "3,null,null,null,null,null,28800,0,0,32400,61200,False"],
            body["items"].Select(i => Values(i, Row)));
    }

    [Fact]
    public async Task DetailsGiveADayTypeAndFiguresPerDay()
    {
        var (status, body) = await PostAsync("StartEndReportDetailsRequest",
            new { from = "2025-01-06", to = "2025-01-12", userIds = new[] { "2" }, daysOfWeek = "" });

        Assert.Equal(HttpStatusCode.OK, status);
        // Work days are type 0 and carry expected figures, and Saturday and Sunday are type 1
        // without them. The leave day is type 2 and has no figures at all. durationDiff is
        // duration minus expected, so Monday gives 32400 − 28800 = 3600.
        Assert.Equal([
                "2025-01-06,0,,28800,61200,30600,32400,28800,3600,32400,61200", "2025-01-07,0,,34200,63000,28800,28800,28800,0,32400,61200",
                "2025-01-08,2,Vacation,null,null,null,null,null,null,null,null", "2025-01-09,0,,28800,57600,28800,28800,28800,0,32400,61200",
                "2025-01-10,0,,28800,61200,32400,32400,28800,3600,32400,61200", "2025-01-11,1,,36000,43200,7200,7200,null,null,null,null",
                "2025-01-12,1,,null,null,null,null,null,null,null,null"
            ],
            body["items"].Select(i => $"{i["date"]},{i["dayType"]["type"]},{i["dayType"]["name"]}," +
                                      Values(i, "startTime,endTime,averageActiveTime,duration,expectedDuration,durationDiff,expectedStartTime,expectedEndTime")));
        Assert.Equal("31320,57240,25920,1,1,True,False,False,False,False,True,True", Values(body["header"], Header));
    }

    [Fact]
    public async Task NonAdministratorAsksOnlyAboutThemselvesWhereTheAccessSaysSo()
    {
        // Ann may not ask about another user, several users, all users or a team, although her own
        // id alone is allowed, as the previous test shows.
        foreach (var request in new[] { Report(["3"]), Report(["2", "3"]), Report([]), Report(["2"], teamId: 1) })
            Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("StartEndReportsRequest", request, "ann@example.com", "password-1")).Status);
        // The details' access is User: any signed-in user.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("StartEndReportDetailsRequest",
            new { from = "2025-01-06", to = "2025-01-06", userIds = new[] { "3" } }, "ann@example.com", "password-1")).Status);
    }

    [Fact]
    public async Task UnknownNameAnswers404AndNoTokenAnswers401()
    {
        // An unknown request name answers 404, and a client without a token gets 401.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("NoSuchRequest", new { })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().PostAsync("/ui-api/requests/StartEndReportsRequest",
            new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
    }
}
