/*
 * Users are kept in a JsonFile list. Every read goes through Where, which returns copies, and
 * every change goes through the file's Write, which saves the whole list under its lock. Team,
 * annual leave and avatar work is passed on to TeamDatabase, AnnualLeaveDatabase and the avatars
 * folder under the data folder. Users from a sign-in source are found by UserType and UserKey
 * rather than by id.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>The users of the server, kept in users.json in the data folder.</summary>
public class UserDatabase(DataFolder dataFolder, TeamDatabase teamDatabase, AnnualLeaveDatabase annualLeaveDatabase) : IUserDatabase
{
    /// <summary>
    /// users.json is read once, when this database is constructed.
    /// </summary>
    private readonly JsonFile<List<ServerUser>> _file = new(dataFolder, "users.json");

    /// <summary>
    /// Each match is returned as a `with` copy, so a change to a returned record reaches the list
    /// only through SaveAsync.
    /// </summary>
    private ServerUser[] Where(Func<ServerUser, bool> predicate) => _file.Read(users => users.Where(predicate).Select(u => u with { }).ToArray());

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) => Task.FromResult(Where(query.Matches));

    /// <summary>
    /// Null when no user has the id; SingleOrDefault throws if two share it.
    /// </summary>
    public Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken) => Task.FromResult(Where(u => u.UserId == userId).SingleOrDefault());

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// Deleted users are left out and the username must match exactly, ignoring case; paging runs
    /// after the filter in file order, so skip 20, take 10 gives the 21st to 30th match.
    /// </summary>
    public Task<ServerUser[]> GetListAsync(CancellationToken cancellationToken, UserFilter filter, int skip, int take) =>
        Task.FromResult(Where(u => !u.Deleted && (filter.username == null || string.Equals(u.Username, filter.username, StringComparison.OrdinalIgnoreCase)))
            .Skip(skip).Take(take).ToArray());

    /// <summary>
    /// Deleted users are not excluded, so their usernames still count as taken.
    /// </summary>
    public Task<bool> IsUsernameTakenAsync(string username, CancellationToken cancellationToken) =>
        Task.FromResult(Where(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)).Length > 0);

    public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken) => Task.FromResult(_file.Write(users =>
    {
        var index = users.FindIndex(u => u.UserId == user.UserId);
        if (index < 0)
        {
            // The new id is one more than the highest; DefaultIfEmpty makes it 1 in an empty list,
            // and ids 1, 2, 5 give 6.
            user = user with { UserId = users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1 };
            users.Add(user);
        }
        else
            users[index] = user;
        // The caller gets the stored record, with the id it was given.
        return user;
    }));

    public Task<ServerUser> SaveUserAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

    public Task SaveAsync(Team team, CancellationToken cancellationToken) => teamDatabase.SaveAsync(team, cancellationToken);

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes every entry with the id; an unknown id changes nothing but the file is still
        // written.
        _file.Write(users => users.RemoveAll(u => u.UserId == userId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ids missing from the list are ignored; the whole batch costs one file write.
    /// </summary>
    private void Update(Dictionary<int, string> values, Func<ServerUser, string, ServerUser> update) =>
        _file.Write(users =>
        {
            for (var i = 0; i < users.Count; i++)
                if (values.TryGetValue(users[i].UserId, out var value))
                    users[i] = update(users[i], value);
        });

    public Task UpdateNamesAsync(Dictionary<int, string> names, CancellationToken cancellationToken)
    {
        Update(names, (u, name) => u with { Name = name, NameSource = UserNameSource.WindowsUser });
        return Task.CompletedTask;
    }

    public Task UpdateUsernamesAsync(Dictionary<int, string> usernames, CancellationToken cancellationToken)
    {
        Update(usernames, (u, username) => u with { Username = username });
        return Task.CompletedTask;
    }

    public Task UpdateUsernameAsync(int userId, string username, CancellationToken cancellationToken) =>
        UpdateUsernamesAsync(new() { [userId] = username }, cancellationToken);

    private ServerUser Find(IUserSource user) => Where(u => u.UserType == user.UserType && u.UserKey == user.UserKey).SingleOrDefault();

    public Task DeleteUserAccountCredentialsAsync(IUserSource user, CancellationToken cancellationToken)
    {
        _file.Write(users =>
        {
            // When no user matches, the list is unchanged, but the file is still written.
            var index = users.FindIndex(u => u.UserType == user.UserType && u.UserKey == user.UserKey);
            if (index >= 0)
                users[index] = users[index] with { Password = null, Token = null, CookieSecret = null };
        });
        return Task.CompletedTask;
    }

    // This server records no logon attempts of outside sign-ins, so there are none to delete.
    public Task DeleteAllActiveDirectoryOAuthUserLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Likewise a completed task that touches no store.
    /// </summary>
    public Task DeleteAllOAuthUserLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Null when no user matches, where GetTeamsAsync gives an empty array; a leave shared by
    /// several users is returned for each of them.
    /// </summary>
    public async Task<AnnualLeave[]> GetAnnualLeavesAsync(IUserSource user, CancellationToken cancellationToken) =>
        Find(user) is { } serverUser
            ? (await annualLeaveDatabase.GetAllAsync(cancellationToken)).Where(l => l.UserIds.Contains(serverUser.UserId)).ToArray()
            : null;

    /// <summary>
    /// The leave is removed by Id, taking the allowance away from every user it lists.
    /// </summary>
    public Task DeleteAnnualLeaveAsync(AnnualLeave leave, CancellationToken cancellationToken) => annualLeaveDatabase.DeleteAsync(leave.Id, cancellationToken);

    /// <summary>
    /// Only members of type User with this user's id count.
    /// </summary>
    public async Task<UserTeam[]> GetTeamsAsync(IUserSource user, CancellationToken cancellationToken) =>
        Find(user) is { } serverUser
            ? (await teamDatabase.GetAllAsync(cancellationToken)).Where(t => t.Members.Any(m => m.Type == TeamMemberType.User && m.ObjectId == serverUser.UserId))
                .Select(t => new UserTeam(t, serverUser)).ToArray()
            : [];

    public Task DeleteAllAvatarsAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The folder is avatars/{userId}, deleted recursively; nothing happens when it doesn't
        // exist.
        var folder = Path.Combine(dataFolder.Path, "avatars", user.UserId.ToString());
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
