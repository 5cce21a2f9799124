/*
 * Defines the user storage contract and the filter it applies. IUserDatabase covers user lookup,
 * saving, renames and deletion. It also clears a user's credentials, logon attempts, leaves, teams
 * and avatars. UserDatabaseQuery is an immutable filter: each With method returns a copy. Matches
 * checks a user against every set condition, and a null condition matches anyone.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken);
    /// <summary>
    /// The ids come last as params, so the cancellation token comes first.
    /// </summary>
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetListAsync(CancellationToken cancellationToken, UserFilter filter, int skip, int take);
    Task<bool> IsUsernameTakenAsync(string username, CancellationToken cancellationToken);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task<ServerUser> SaveUserAsync(ServerUser user, CancellationToken cancellationToken);
    /// <summary>
    /// SaveAsync is overloaded: saving a user returns the saved user, while saving a team returns
    /// nothing.
    /// </summary>
    Task SaveAsync(Team team, CancellationToken cancellationToken);
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
    Task UpdateNamesAsync(Dictionary<int, string> names, CancellationToken cancellationToken);
    Task UpdateUsernamesAsync(Dictionary<int, string> usernames, CancellationToken cancellationToken);
    Task UpdateUsernameAsync(int userId, string username, CancellationToken cancellationToken);
    Task DeleteUserAccountCredentialsAsync(IUserSource user, CancellationToken cancellationToken);
    Task DeleteAllActiveDirectoryOAuthUserLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken);
    Task DeleteAllOAuthUserLogonAttemptsAsync(IUserSource user, CancellationToken cancellationToken);
    Task<AnnualLeave[]> GetAnnualLeavesAsync(IUserSource user, CancellationToken cancellationToken);
    Task DeleteAnnualLeaveAsync(AnnualLeave leave, CancellationToken cancellationToken);
    Task<UserTeam[]> GetTeamsAsync(IUserSource user, CancellationToken cancellationToken);
    Task DeleteAllAvatarsAsync(ServerUser user, CancellationToken cancellationToken);
}

/// <summary>Which users a lookup returns; All includes archived users and leaves deleted ones out.</summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// All is a shared instance; the With methods copy it, so it is never changed.
    /// </summary>
    public static readonly UserDatabaseQuery All = new();
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public int[] UserIds { get; init; }

    /// <summary>
    /// Type and key together name one user in its store.
    /// </summary>
    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    /// <summary>
    /// For example, All with WithUserIds(3) matches user 3, archived or not, unless it is deleted.
    /// An empty UserIds array matches no one, while null matches everyone.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (IncludeArchived || !user.Archived) && (IncludeMarkedAsDeleted || !user.Deleted)
        && (UserType == null || user.UserType == UserType) && (UserKey == null || user.UserKey == UserKey)
        && (UserIds == null || UserIds.Contains(user.UserId));
}

public record UserFilter(string username = null);
