/*
 * Decides which user-management operations the current user may run on a given user. The answer
 * depends on the authentication type, whether the target is the current user, and whether the
 * license has room.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>What the current user may do to one user.</summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isLicenseLimitAvailable)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        var isSelf = user.UserId == currentUserId;
        // Email and password changes apply only to ManicTime accounts under ManicTime
        // authentication; users cannot lock themselves.
        if (authenticationType == AuthenticationType.ManicTime && user.UserType == UserTypes.ManicTime)
        {
            operations.Add(ServerUserOperation.ChangeEmail);
            operations.Add(ServerUserOperation.ResetPassword);
            if (!isSelf)
                operations.Add(ServerUserOperation.Lock);
        }
        // Nobody may delete or deactivate their own account.
        if (!isSelf)
        {
            operations.Add(ServerUserOperation.Delete);
            operations.Add(ServerUserOperation.Deactivate);
        }
        // Example: an archived user with no license room gets no Unarchive.
        if (user.Archived && isLicenseLimitAvailable)
            operations.Add(ServerUserOperation.Unarchive);
        return operations;
    }
}

/// <summary>Answers for each of several users, through one builder.</summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => userAllowedOperationsBuilder.GetAllowedOperations(user);
}
