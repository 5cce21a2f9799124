/*
 * Changes a ManicTime user's email, creates ManicTime users, deactivates users and checks whether
 * an operation is allowed on a user. Each write loads or builds a ServerUser, gets a modified user
 * back from its methods (Update, ResetPasswordHard, Archive, Deactivate) and persists that result
 * through _userDatabase.SaveAsync. Creation and the permission check both call
 * IsUserCountBelowLicenseLimitAsync, so the licensed user count affects both.
 */
using Autofac.Features.Metadata;

using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

using Microsoft.Extensions.Logging;


using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var p = Profiler.Task("UserService.ChangeUserEmailAsync", null);
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the id query returns more than one user and yields null
            // when it returns none.
            var user = users.SingleOrDefault();
            if (user == null)
                throw new NotFoundException($"User with id {userId} could not be found.");
            if (user.UserType != "ManicTime")
                throw new UserNotFoundException();

            // The new address becomes both username and email while the display name is kept, and
            // the password reset is given the current password plus two freshly generated tokens,
            // each encrypted with TripleDesCipher.
            var modifiedUser = user.Update(email, user.Name, email)
                .ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));

            await _userDatabase.SaveAsync(modifiedUser, CancellationToken.None);
            
            _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
        }

        public async Task<bool> IsUserOperationAllowedAsync(
            ServerUser user,
            ServerUserOperation serverUserOperation,
            int currentUserId,
            CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isLicenseLimitAvailable =
                await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isLicenseLimitAvailable));

            // The allowed set depends on the authentication type, on whether the caller is acting
            // on their own account and on license headroom, so the same request can pass for one
            // caller and fail for another.
            return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var p = Profiler.Task("UserService.CreateUserAsync", null);
            // The cast throws InvalidCastException for any IUserSource that is not a
            // ManicTimeUser.
            var userToCreate = (ManicTimeUser)user;

            if (string.IsNullOrEmpty(userToCreate.LockSecret) ||
                string.IsNullOrEmpty(userToCreate.Username) ||
                !userToCreate.ValidateEmail())
                throw new ArgumentException($"CreateUser arguments are invalid or missing.");

            // The lock secret is stored only in encrypted form.
            var lockSecret = TripleDesCipher.Encrypt(userToCreate.LockSecret);
            var isLicenseLimitAvailable =
                await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            var newUser = ServerUser.CreateNew(
                "ManicTime", 
                userToCreate.UserKey,
                userToCreate.Username,
                userToCreate.DisplayName, 
                default(string), 
                default(string), 
                default(string),
                lockSecret, EmployeeStatus.Active, 
                default(string));

            // At the license limit the user is still created, but archived rather than rejected.
            if (!isLicenseLimitAvailable)
                newUser = newUser.Archive();

            return await _userDatabase.SaveAsync(newUser, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // Looks up by type and key rather than id; a missing user gives null instead of an
            // exception.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            if (user == null)
            {
                return null;
            }

            var userDeactivated = user.Deactivate();
            return await _userDatabase.SaveAsync(userDeactivated, cancellationToken).ConfigureAwait(false);
        }
    }
}
