using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>What the reports share: their filters, their users and the users' days.</summary>
public partial class AnalyticsService(
    ITimelineService timelineService,
    GlobalAppSettings globalAppSettings,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    TeamDatabase teamDatabase,
    IUserDatabase userDatabase)
{
    private readonly ITimelineService _timelineService = timelineService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly IUserDatabase _userDatabase = userDatabase;

    /// <summary>Comma-separated DayOfWeek numbers (0 = Sunday); null when empty (every day).</summary>
    public static DayOfWeek[] ParseDaysOfWeek(string daysOfWeek) =>
        ParseNumbers(daysOfWeek)?.Select(d => (DayOfWeek)d).ToArray();

    /// <summary>Comma-separated hours 0-23; null when empty (every hour).</summary>
    public static int[] ParseHoursOfDay(string hoursOfDay) => ParseNumbers(hoursOfDay);

    public static int[] ParseHoursOfDays(string hoursOfDay) => ParseHoursOfDay(hoursOfDay);

    private static int[] ParseNumbers(string value)
    {
        var numbers = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        return numbers.Length == 0 ? null : numbers;
    }

    /// <summary>
    /// Each group's users' days from from to to (on the given days of week and hours of day), by
    /// date: the day summaries that the start/end, attendance and overtime reports compute from.
    /// Days after today (when given) are not counted as missed.
    /// </summary>
    public Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetDayWorkSummariesAsync(DateOnly from, DateOnly to,
        int? teamId, string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DateOnly? today, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
