namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>How a report groups its rows: a group per user (0), or one group over everything.</summary>
public enum GroupByUnit
{
    User = 0,
    Total = 1
}

/// <summary>The users a report covers (from its team and user ids) and the group type it reads.</summary>
public record ReportQuery(ReportGroupType GroupType, int[] UserIds);
