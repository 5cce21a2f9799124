namespace ManicTime.Server.Plugins.Harvest.DataAccess;

public static class HarvestTagFormatter
{
    /// <summary>The task's tag: its name, then the Harvest project and task ids it stands for.</summary>
    public static string FormatTag(long projectId, long taskId, string taskName) => $"{taskName} [{projectId}/{taskId}]";
}
