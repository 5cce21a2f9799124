using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>Days of annual leave allowed to the listed users in a year.</summary>
public record AnnualLeave(int Id, int[] UserIds, int Year, int Days);

/// <summary>The annual leave allowances, kept in annualLeaves.json in the data folder.</summary>
public class AnnualLeaveDatabase(DataFolder dataFolder)
{
    private readonly JsonFile<List<AnnualLeave>> _file = new(dataFolder, "annualLeaves.json");

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_file.Read(l => l.ToArray()));

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        _file.Write(leaves => leaves.RemoveAll(l => l.Id == id));
        return Task.CompletedTask;
    }

    public Task DeleteUserItemsAsync(int userId, CancellationToken cancellationToken)
    {
        _file.Write(leaves => leaves.RemoveAll(l => l.UserIds.Contains(userId)));
        return Task.CompletedTask;
    }
}
