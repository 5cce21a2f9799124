/*
 * Builds the header figures for a start/end report from per-group, per-date work summaries. The
 * summaries are flattened to dates that have at least one day interval, and these dates yield
 * average start, end and duration in seconds. Every "Ok" flag starts as true. Only a single-user
 * report then checks those averages and per-day counts against that user's required presence
 * window and expected work hours, and may clear the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
    public class StartEndHeaderViewModel
    {
        public int? AverageStartTime { get; set; }
        public bool AverageStartTimeOk { get; set; }
        public int? AverageEndTime { get; set; }
        public bool AverageEndTimeOk { get; set; }
        public int? AverageDuration { get; set; }
        public bool? AverageDurationOk { get; set; }

        public int? TotalLateForWork { get; set; }
        public int? TotalEarlyLeave { get; set; }
        public bool TotalLateForWorkOk { get; set; }
        public bool TotalEarlyLeaveOk { get; set; }
        public bool RequiredPresenceEnabled { get; set; }
        public bool ExpectedUserWorkHoursEnabled { get; set; }

        public static StartEndHeaderViewModel CreateFromResult(DayStartShift dayStartShift, int? requiredPresenceFrom,
            int? requiredPresenceTo, int? expectedUserWorkHoursInSeconds, int[] userIds,
            Dictionary<int, int> expectedUserWorkHoursByUser,
            Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
            Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
        {
            // A null or multi-user id list skips every comparison below, so the flags stay true
            // and both "Enabled" flags stay false.
            var isSingleUserReport = userIds != null && userIds.Length == 1;

            // Flattens the outer group dictionary into date entries. Because ToDictionary keys by
            // date, a date must appear under only one group or the call throws.
            var groupAggregated = groupedDayWorkSummaries.SelectMany(a => a.Value)
                .Where(a => a.Value.Any(x => x.DayInterval != null))
                .ToDictionary(a => a.Key, d => d.Value);

            // Each date's own average counts once, however many summaries it holds. Average over
            // nullable values skips nulls, and the int? cast truncates, so start averages of 28800
            // and 30600 give 29700.
            var viewModel = new StartEndHeaderViewModel()
            {
                AverageStartTime = groupAggregated
                    .Any()
                    ? (int?)groupAggregated
                        .Average(x => x.Value.AverageStartTime(c => c.DayInterval?.Start, dayStartShift)?.ToTimeSpanSeconds())
                    : (int?)null,
                AverageEndTime = groupAggregated
                        .Any()
                    ? (int?)groupAggregated
                        .Average(x => x.Value.AverageEndTime(c => c.DayInterval?.End, dayStartShift)?.ToTimeSpanSeconds())
                    : (int?)null,
                AverageDuration = groupAggregated
                        .Any()
                    ? (int?)groupAggregated
                        .Average(x => x.Value
                            .Average(c => RangeService.GetDuration(
                                c.DayInterval?.Start.ToTimeSpanSeconds(),
                                c.DayInterval?.End.ToTimeSpanSeconds())))
                    : (int?)null,
                AverageStartTimeOk = true,
                AverageEndTimeOk = true,
                AverageDurationOk = true,
                TotalLateForWorkOk = true,
                TotalEarlyLeaveOk = true,
            };

            if (isSingleUserReport)
            {
                // A date is kept whole when any of its summaries is not a weekend, so weekend
                // summaries on that date are counted too.
                var workingDays = groupAggregated.Where(x => x.Value.Any(y => y.IsWeekend == false))
                .SelectMany(c => c.Value)
                    .ToArray();

                var userRequiredFromTo
                    = CustomWorkTimeSettingsHelper
                        .GetRequiredPresenceForUser(
                            userIds[0],
                            requiredPresenceFrom,
                            requiredPresenceTo,
                            expectedPresenceByUser);

                // Both bounds must resolve; with either missing, the late and early counts stay
                // null and their flags stay true.
                if (userRequiredFromTo.Item1 != null && userRequiredFromTo.Item2 != null)
                {
                    viewModel.RequiredPresenceEnabled = true;

                    // The required end is moved onto the same day-start scale as the elapsed end
                    // time. With a required end of 61200 and a day start of 21600, days whose
                    // elapsed end is below 39600 count. Days without an interval never count.
                    viewModel.TotalEarlyLeave = workingDays.Any()
                        ? (int?)workingDays.Count(
                            wd => wd.DayInterval != null &&
                                  (int)wd.DayInterval.End.EndTimeToElapsedSinceDayStart(dayStartShift)
                                    < userRequiredFromTo.Item2
                                  - dayStartShift.DayStartTime().ToTimeSpanSeconds())
                        : (int?)null;

                    viewModel.TotalLateForWork = workingDays.Any()
                        ? (int?)workingDays.Count(
                            wd => wd.DayInterval != null &&
                                  (int)wd.DayInterval.Start.StartTimeToElapsedSinceDayStart(dayStartShift)
                                    > userRequiredFromTo.Item1
                                  - dayStartShift.DayStartTime().ToTimeSpanSeconds())
                        : (int?)null;

                    // A single late or early day clears the matching flag.
                    viewModel.TotalEarlyLeaveOk = viewModel.TotalEarlyLeave == null || viewModel.TotalEarlyLeave <= 0;
                    viewModel.TotalLateForWorkOk = viewModel.TotalLateForWork == null || viewModel.TotalLateForWork <= 0;
                    // The averages are compared with the raw required bounds, not the
                    // day-start-shifted thresholds used for the counts.
                    viewModel.AverageStartTimeOk = viewModel.AverageStartTime == null || viewModel.AverageStartTime <= userRequiredFromTo.Item1.Value;
                    viewModel.AverageEndTimeOk = viewModel.AverageEndTime == null ||viewModel.AverageEndTime >= userRequiredFromTo.Item2.Value;
                }

                // A per-user expected duration takes precedence over the report-wide default.
                var expectedUserWorkHoursForUser
                    = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds[0], expectedUserWorkHoursByUser)
                      ?? expectedUserWorkHoursInSeconds;

                if (expectedUserWorkHoursForUser != null)
                {
                    viewModel.ExpectedUserWorkHoursEnabled = true;

                    // With no average duration the flag keeps its true value. An average of 27000
                    // against an expected 28800 gives a diff of -1800, so the flag becomes false.
                    if (viewModel.AverageDuration != null)
                    {
                        var diff = viewModel.AverageDuration - expectedUserWorkHoursForUser;
                        viewModel.AverageDurationOk = diff >= 0;
                    }
                }
            }

            return viewModel;
        }
    }
}
