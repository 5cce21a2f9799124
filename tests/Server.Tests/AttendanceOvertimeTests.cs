/*
 * Integration tests of the attendance and overtime reports over one fixed week. The fixture writes
 * settings, a leave type, two leaves and two ComputerUsage timelines into the server's data files,
 * then creates the two users those files refer to. Each test posts a report request covering
 * 2024-03-02 to 03-08, with today fixed at 03-07, and compares chosen figures of each row as
 * comma-joined text. Two further tests check model-to-view mappings without the server.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Attendance.Details;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Server.Tests;

/// <summary>
/// 8 h expected a day, Mon-Fri; 2024-03-02 (Sat) to 03-08 (Fri), today 03-07. User 2: Sat 10-12,
/// Mon 9-18 (an away hour inside), Tue on leave, Wed 9-16, Thu nothing, Fri (after today) 9-17.
/// User 3: Sun on leave, Mon and Tue 8-16, Wed nothing, Thu 8-17.
/// </summary>
public class AttendanceOvertimeFixture : ServerFixture, IAsyncLifetime
{
    public AttendanceOvertimeFixture()
    {
        // ExpectedWorkTime is in seconds: 28800 is the 8 hours expected of each workday in the
        // tests below.
        Write("settings.json", """{"global": {"workTime": {"ExpectedWorkTime": 28800}}}""");
        Write("leaveTypes.json", """[{"Id": 1, "Name": "Vacation"}]""");
        // Tuesday's leave falls on a workday of user 2. Sunday's leave of user 3 falls on a
        // work-free day, so it removes no expected day.
        Write("leaves.json", """
            [{"Id": 1, "UserId": 2, "Date": "2024-03-05", "LeaveTypeId": 1}, {"Id": 2, "UserId": 3, "Date": "2024-03-03", "LeaveTypeId": 1}]
            """);
        // On Monday, user 2 has an Away hour between two Active spans. The details report that
        // day's work time as 9 h, from first start to last end.
        Write("timelines.json", """
            [{"TimelineKey": "a", "OwnerId": 2, "SchemaName": "ManicTime/ComputerUsage", "Activities": [
                {"Start": "2024-03-02T10:00:00", "End": "2024-03-02T12:00:00", "Name": "Active"},
                {"Start": "2024-03-04T09:00:00", "End": "2024-03-04T12:00:00", "Name": "Active"},
                {"Start": "2024-03-04T12:00:00", "End": "2024-03-04T13:00:00", "Name": "Away"},
                {"Start": "2024-03-04T13:00:00", "End": "2024-03-04T18:00:00", "Name": "Active"},
                {"Start": "2024-03-06T09:00:00", "End": "2024-03-06T16:00:00", "Name": "Active"},
                {"Start": "2024-03-08T09:00:00", "End": "2024-03-08T17:00:00", "Name": "Active"}]},
             {"TimelineKey": "b", "OwnerId": 3, "SchemaName": "ManicTime/ComputerUsage", "Activities": [
                {"Start": "2024-03-04T08:00:00", "End": "2024-03-04T16:00:00", "Name": "Active"},
                {"Start": "2024-03-05T08:00:00", "End": "2024-03-05T16:00:00", "Name": "Active"},
                {"Start": "2024-03-07T08:00:00", "End": "2024-03-07T17:00:00", "Name": "Active"}]}]
            """);
    }

    /// <summary>
    /// The data files and tests refer to users 2 and 3; these two creations are expected to receive
    /// those ids.
    /// </summary>
    public async Task InitializeAsync()
    {
        await CreateUserAsync("a@example.com");
        await CreateUserAsync("b@example.com");
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class AttendanceOvertimeTests(AttendanceOvertimeFixture server) : IClassFixture<AttendanceOvertimeFixture>
{
    /// <summary>
    /// The field names are listed in the order the expected strings give their numbers.
    /// </summary>
    private const string Attendance = "activeWorkdayCount,absentWorkdayCount,activeWorkFreeDayCount,leaveWorkdaysCount,totalWorkdayCount";
    private const string Overtime = "workDaysWorkTime,totalWorkTime,totalWorkDays,totalExpectedWorkDays,expectedWorkTime,"
                                    + "workFreeDaysWorkTime,workFreeDays,overtime,totalDaysOver,totalDaysUnder,groupExpectedWorkTime";

    /// <summary>
    /// groupBy 0 gives one row per user and 1 gives a single "total" row. A failed status fails the
    /// test, with the response body as the message.
    /// </summary>
    private async Task<JObject> PostAsync(string name, int groupBy, params string[] userIds)
    {
        var client = await server.ClientAsync();
        var body = JsonConvert.SerializeObject(new
            { from = "2024-03-02", to = "2024-03-08", userIds, groupBy, daysOfWeek = "", hoursOfDay = "", today = "2024-03-07" });
        var response = await client.PostAsync("/ui-api/requests/" + name, new StringContent(body, Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JObject.Parse(text);
    }

    /// <summary>
    /// For example, an item with overtime -3600 and a null expectedWorkTime reads "-,-3600" for the
    /// names "expectedWorkTime,overtime".
    /// </summary>
    private static string Figures(JToken item, string names) =>
        string.Join(",", names.Split(',').Select(n => item[n].Type == JTokenType.Null ? "-" : (string)item[n]));

    [Fact]
    public async Task AttendanceCountsEachUsersDaysAndTheHeader()
    {
        var result = await PostAsync("GetAttendanceReportsRequest", 0, "2", "3");

        // Friday is after today, so neither user counts it. User 2 is active Mon and Wed, absent
        // Thu, on leave Tue, and active on Saturday, giving 4 workdays (active, absent and leave
        // together). User 3 is active Mon, Tue and Thu and absent Wed; its Sunday leave is not a
        // workday. The header's 62.5 is 5 active days out of 8 workdays.
        Assert.Equal(["2:2,1,1,1,4", "3:3,1,0,0,4"], result["items"].Select(i => i["groupId"] + ":" + Figures(i, Attendance)));
        Assert.Equal("8,5,2,1,1,62.5", Figures(result["header"],
            "totalWorkdays,totalActiveWorkdays,totalAbsentWorkdays,totalActiveWorkFreeDays,totalLeaveDays,percentWorkdaysWorked"));
    }

    [Fact]
    public async Task AttendanceByTotalIsOneGroupOverBothUsers()
    {
        var result = await PostAsync("GetAttendanceReportsRequest", 1, "2", "3");

        Assert.Equal(["total:5,2,1,1,8"], result["items"].Select(i => i["groupId"] + ":" + Figures(i, Attendance)));
    }

    [Fact]
    public async Task OvertimeGivesEachUsersRowAndTheTotals()
    {
        var result = await PostAsync("OvertimeReportsRequest", 0, "2", "3");

        // User 2: Mon 32400 + Wed 25200 = 57600, and adding Saturday's 7200 gives 64800. Expected
        // days are Mon, Wed and Thu, 3 × 28800 = 86400, so overtime is −21600, with Mon over and
        // Wed and Thu under. User 3: 28800 + 28800 + 32400 = 90000 against 4 × 28800 = 115200, so
        // overtime is −25200, with only Thu over.
        Assert.Equal(["2:57600,64800,2,3,86400,7200,1,-21600,1,2,28800", "3:90000,90000,3,4,115200,0,0,-25200,1,1,28800"],
            result["rows"].Select(i => i["groupId"] + ":" + Figures(i, Overtime)));
        Assert.Equal("3,-46800,5", Figures(result, "totalDaysUnder,totalOvertime,totalWorkDays"));
    }

    [Fact]
    public async Task OvertimeByTotalIsOneRowOverBothUsers()
    {
        var result = await PostAsync("OvertimeReportsRequest", 1, "2", "3");

        // Each figure is the two users' sum, for example 57600 + 90000 = 147600.
        // groupExpectedWorkTime stays 28800, the daily expected time.
        Assert.Equal(["total:147600,154800,5,7,201600,7200,1,-46800,2,3,28800"], result["rows"].Select(i => i["groupId"] + ":" + Figures(i, Overtime)));
    }

    [Fact]
    public async Task OvertimeDetailsGiveARowPerDayUpToToday()
    {
        var result = await PostAsync("OvertimeDetailsRequest", 0, "2");

        // Times are seconds from midnight, so Monday's 32400 to 64800 is 9:00 to 18:00. Day types
        // read 0 for a workday, 1 for a work-free day and 2 for leave, followed by its name.
        // Work-free and leave days have no expected time: Saturday's work counts wholly as
        // overtime, Sunday and Tuesday add 0, and today, Thursday, with no work, is −28800.
        // Friday, after today, has no row.
        Assert.Equal([
                "2024-03-02:1,36000,43200,7200,-,7200", "2024-03-03:1,-,-,-,-,0", "2024-03-04:0,32400,64800,32400,28800,3600",
                "2024-03-05:2Vacation,-,-,-,-,0", "2024-03-06:0,32400,57600,25200,28800,-3600", "2024-03-07:0,-,-,-,28800,-28800"
            ],
            result["items"].Select(i => i["date"] + ":" + i["dayType"]["type"] + i["dayType"]["name"] + ","
                                        + Figures(i, "startTime,endTime,workTime,expectedWorkTime,overtime")));
        // A user id with no data gives no rows rather than an error.
        Assert.Empty((await PostAsync("OvertimeDetailsRequest", 0, "99"))["items"]);
    }

    [Fact]
    public void AttendanceDetailsItemMapsTheModel()
    {
        // The second user is null, checking that a missing user stays null in the mapped list.
        var item = AttendanceDetailsItem.CreateFromModel(new AttendanceDetailsViewModelItem(new DateTime(2024, 3, 5),
            new DayWorkTypeInfo(DayWorkType.Leave, "Vacation"), [new(new LeaveType(1, "Vacation"), ["a"], 7)],
            [new("A", AttendanceStatus.Leave, true, false), null]));

        Assert.Equal(new DayWorkTypeInfoViewModel(DayWorkTypeModel.Leave, "Vacation"), item.DayType);
        Assert.Equal((new AttendanceLeaveType(1, "Vacation"), "a", 7), (item.LeaveTypesWithUsers[0].Type, item.LeaveTypesWithUsers[0].Usernames.Single(), item.LeaveTypesWithUsers[0].LeaveId));
        // AttendanceStatus.Leave maps to 2 in the view model.
        Assert.Equal([new AttendanceUser("A", 2, true, false), null], item.Users);
    }

    [Fact]
    public void YearAnnualLeaveRemainingMapsTheModel()
    {
        var model = new YearAnnualLeaveRemainingModel(2, 2024, 12, 3, new DateOnly(2024, 3, 31));

        // Each field is copied across in the same order.
        Assert.Equal(new YearAnnualLeaveRemaining(2, 2024, 12, 3, new DateOnly(2024, 3, 31)), YearAnnualLeaveRemaining.CreateFromModel(model));
    }
}
