namespace ManicTime.Server.Plugins.Harvest.DataAccess.Models;

/// <summary>A Harvest project with the tasks assigned to it and the users assigned to it.</summary>
public record HarvestProject(long Id, string Name, IReadOnlyList<HarvestTask> Assignments, IReadOnlyList<HarvestUser> Users);

public record HarvestTask(long Id, string Name);

public record HarvestUser(long Id);

/// <summary>The custom data of a stored tag combination made from a Harvest project's task.</summary>
public record HarvestTagCombinationCustomData(long ProjectId, long TaskId, long[] UserIds);

/// <summary>Orders by project id, then task id.</summary>
public readonly record struct ProjectTaskIdsKey(long ProjectId, long TaskId) : IComparable<ProjectTaskIdsKey>
{
    public int CompareTo(ProjectTaskIdsKey other)
    {
        var byProject = ProjectId.CompareTo(other.ProjectId);
        return byProject != 0 ? byProject : TaskId.CompareTo(other.TaskId);
    }
}
