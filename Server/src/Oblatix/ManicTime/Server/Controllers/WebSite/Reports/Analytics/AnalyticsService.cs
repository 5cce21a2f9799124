using Oblatix.ManicTime.Server.Core.Database;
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
    /// <summary>Comma-separated DayOfWeek numbers (0 = Sunday); null when empty (every day).</summary>
    public static DayOfWeek[] ParseDaysOfWeek(string daysOfWeek) =>
        ParseNumbers(daysOfWeek)?.Select(d => (DayOfWeek)d).ToArray();

    /// <summary>Comma-separated hours 0-23; null when empty (every hour).</summary>
    public static int[] ParseHoursOfDay(string hoursOfDay) => ParseNumbers(hoursOfDay);

    private static int[] ParseNumbers(string value)
    {
        var numbers = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        return numbers.Length == 0 ? null : numbers;
    }

    /// <summary>
    /// Each group's users' days from from to to (on the given days of week and hours of day), by
    /// date: the day summaries that the start/end, attendance and overtime reports compute from.
    /// Days after today (when given) are not counted as missed: they are left out.
    /// The users are the team's members (members that are teams count with their members) and the
    /// given user ids; with neither, every user (GetReportUsersAsync). GroupByUnit.User gives a group
    /// per user (Id the user id, Name the user's name, a summary a date); Total gives the one group
    /// DayWorkSummaryGroup.Total, even with no users, holding every user's summary of each date.
    /// A user's day runs from the work-time day start (workTime.dayStart) to the next one; their
    /// ManicTime/ComputerUsage activities cut to it (and to the hours of day) give DayInterval (first
    /// start and last end of the Active ones, as times of day; null when none), ActiveTime (Active)
    /// and AwayTime (Away). A leave on the date makes it a Leave day named after its leave type; else
    /// it is a WorkDay on the work days, a WorkFreeDay otherwise (IsWeekend: not a work day). A
    /// WorkDay expects the expected work time and required presence from/to; a user's custom work
    /// time covering the date overrides the global work days and each value it sets.
    /// </summary>
    public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetDayWorkSummariesAsync(DateOnly from, DateOnly to,
        int? teamId, string[] userIds, GroupByUnit grouping, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DateOnly? today, CancellationToken cancellationToken)
    {
        var users = (await GetReportUsersAsync(teamId, userIds, cancellationToken)).OrderBy(u => u.UserId);
        var workTime = globalAppSettings.GetSnapshotForGlobalScope().GetWorkTime();
        var leaves = (await leaveService.GetAsync(from, to, cancellationToken)).ToLookup(l => (l.UserId, l.Date));
        var leaveTypes = (await leaveTypeDatabase.GetAllAsync(cancellationToken)).ToDictionary(t => t.Id, t => t.Name);
        var usage = (await timelineService.GetTimelinesAsync(cancellationToken))
            .Where(t => t.SchemaName == TimelineSchemas.ComputerUsage).ToLookup(t => t.OwnerId);
        var result = new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>();
        if (grouping == GroupByUnit.Total)
            result[DayWorkSummaryGroup.Total] = [];
        foreach (var user in users)
        {
            var group = grouping == GroupByUnit.Total ? DayWorkSummaryGroup.Total : new DayWorkSummaryGroup(user.UserId.ToString(), user.DisplayName);
            var days = result.TryGetValue(group, out var existing) ? existing : result[group] = [];
            var activities = usage[user.UserId].SelectMany(t => t.Activities).ToArray();
            for (var date = from; date <= to && (today == null || date <= today); date = date.AddDays(1))
            {
                if (daysOfWeek != null && !daysOfWeek.Contains(date.DayOfWeek))
                    continue;
                var leave = leaves[(user.UserId, date)].FirstOrDefault();
                var summary = Summarize(user.UserId, date, activities, hoursOfDay, workTime,
                    leave == null ? null : new DayWorkTypeInfo(DayWorkType.Leave, leaveTypes.GetValueOrDefault(leave.LeaveTypeId)));
                days[date] = days.TryGetValue(date, out var summaries) ? [..summaries, summary] : [summary];
            }
        }
        return result;
    }

    private static GroupDayWorkSummary Summarize(int userId, DateOnly date, Activity[] activities, int[] hoursOfDay, WorkTimeSettings workTime,
        DayWorkTypeInfo leave)
    {
        var custom = workTime.CustomWorkTime.LastOrDefault(c => c.UserId == userId && (c.From == null || c.From <= date) && (c.To == null || date <= c.To));
        var isWorkDay = (custom?.WorkDays ?? workTime.WorkDays).Contains(date.DayOfWeek);
        var dayType = leave ?? new DayWorkTypeInfo(isWorkDay ? DayWorkType.WorkDay : DayWorkType.WorkFreeDay, null);
        var dayStart = date.ToDate() + workTime.DayStartShift().DayStartTime();
        var parts = activities.SelectMany(a => Cut(a, dayStart, dayStart.AddDays(1), hoursOfDay)).ToArray();
        var active = parts.Where(a => a.Name == "Active").ToArray();
        var expected = dayType.Type == DayWorkType.WorkDay;
        return new GroupDayWorkSummary
        {
            UserId = userId,
            Date = date,
            DayType = dayType,
            IsWeekend = !isWorkDay,
            DayInterval = active.Length == 0 ? null : new DayInterval(active.Min(a => a.Start).TimeOfDay, active.Max(a => a.End).TimeOfDay),
            ActiveTime = Seconds(active),
            AwayTime = Seconds(parts.Where(a => a.Name == "Away")),
            ExpectedDuration = expected ? custom?.ExpectedWorkTime ?? workTime.ExpectedWorkTime : null,
            ExpectedStartTime = expected ? custom?.RequiredPresenceFrom ?? workTime.RequiredPresenceFrom : null,
            ExpectedEndTime = expected ? custom?.RequiredPresenceTo ?? workTime.RequiredPresenceTo : null
        };
    }

    /// <summary>The parts of the activity between from and to, within the hours of day (null: all).</summary>
    private static IEnumerable<Activity> Cut(Activity activity, DateTime from, DateTime to, int[] hoursOfDay)
    {
        var start = activity.Start < from ? from : activity.Start;
        var end = activity.End > to ? to : activity.End;
        while (start < end)
        {
            var next = hoursOfDay == null ? end : new[] { end, start.Date.AddHours(start.Hour + 1) }.Min();
            if (hoursOfDay == null || hoursOfDay.Contains(start.Hour))
                yield return activity with { Start = start, End = next };
            start = next;
        }
    }

    private static int Seconds(IEnumerable<Activity> activities) => (int)activities.Sum(a => (a.End - a.Start).TotalSeconds);
}
