/*
 * Looks up server users by user type and key, and creates them when they are missing.
 * GetOrCreateUserAsync is the core: under a per-user lock it either refreshes the stored username
 * or fetches details from the source and saves a new user. The batch method and GetAsync reuse the
 * same type-and-key query. The allowed-operations method combines authentication type, current
 * user and licence headroom into per-user operation sets.
 */
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync));
        // Calls for the same type and key run one at a time, so two concurrent calls cannot both
        // miss the lookup and each save a new user.
        using var __ = await _getOrCreateUserLock.LockAsync(
            UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var sameUsers = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if the query returns more than one user.
        var sameUser = sameUsers.SingleOrDefault();
        if (sameUser == null)
        {
            // This is an exact type match, so subclasses of ManicTimeUser still reach the creation
            // path.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            UserDetails user;
            using (Profiler.Task("CreateUser"))
                user = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

            var newUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", user.Name ?? "");
            // When the user count is not below the licence limit, the new user is saved in its
            // archived state.
            var licenceCountExceeded = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!licenceCountExceeded)
                newUser = newUser.Archive();

            newUser = await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
            return new GetOrCreateUserResult(newUser, false);
        }
        // A null source username counts as "", so it only triggers a save when it differs from the
        // stored one; name and key are kept.
        if (sameUser.Username != (userSource.Username ?? ""))
        {
            sameUser = await _userDatabase.SaveAsync(
                sameUser.Update(userSource.Username ?? "", sameUser.Name, sameUser.UserKey), cancellationToken).ConfigureAwait(false);
        }
        return new GetOrCreateUserResult(sameUser, true);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUsersAsync));

        var users = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Sources are processed one after another, and the result order matches the input
            // order.
            var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            users.Add(user.ServerUser);
        }
        return users.ToArray();
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>>
        GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        var authType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // The licence check runs once and applies to every user in the batch.
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var builder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            authType, currentUserId, isUserCountBelowLicenseLimit));

        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, builder.GetAllowedOperations);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(GetAsync));

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        return users.SingleOrDefault();
    }

}
