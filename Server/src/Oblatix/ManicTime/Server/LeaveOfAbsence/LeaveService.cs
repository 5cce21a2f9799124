using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A day of leave of one user.</summary>
public record Leave(int Id, int UserId, DateOnly Date, int LeaveTypeId);

/// <summary>The users' leave days, kept in leaves.json in the data folder.</summary>
public class LeaveService(DataFolder dataFolder)
{
    private readonly JsonFile<List<Leave>> _file = new(dataFolder, "leaves.json");

    public Task<Leave[]> GetAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken) =>
        Task.FromResult(_file.Read(leaves => leaves.Where(l => l.Date >= from && l.Date <= to).ToArray()));

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        _file.Write(leaves => leaves.RemoveAll(l => l.UserId == userId));
        return Task.CompletedTask;
    }
}

/// <summary>The kinds of leave, kept in leaveTypes.json in the data folder.</summary>
public class LeaveTypeDatabase(DataFolder dataFolder)
{
    private readonly JsonFile<List<LeaveType>> _file = new(dataFolder, "leaveTypes.json");

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_file.Read(t => t.ToArray()));

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _file.Write(types => types.Clear());
        return Task.CompletedTask;
    }
}
