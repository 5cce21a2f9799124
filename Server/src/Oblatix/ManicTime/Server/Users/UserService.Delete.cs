/*
 * Saves password-reset data on server users and soft-deletes users, along with helpers that clear
 * a user's timelines and per-user work-time exceptions from global settings. Each user method
 * looks the user up by key or id in the user database, applies a change to the returned user
 * object and saves it back. Deletion saves the user as deleted first, then hands that saved record
 * on for reference removal.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Helpers;
namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ForgetPasswordAsync(Oblatix.ManicTime.Shared.Users.ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ForgetPasswordAsync");
            // Both the reset secret and its date are required; if either is missing, it throws
            // before touching the database.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
                throw new ArgumentException("ForgetPassword arguments are missing.");
            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // Only an existing user with an empty LockSecret gets the reset; otherwise null is
            // returned and nothing is saved.
            if (serverUser != null && string.IsNullOrEmpty(serverUser.LockSecret))
            {
                // The secret is encrypted before it is stored, and the saved user is returned.
                return await _userDatabase.SaveAsync(serverUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                return null;
            }
        }
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.Delete");
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // A missing or already deleted user makes the call a no-op, so calling it twice is
            // harmless.
            if ((user != null) && !user.Deleted)
            {
                // The saved user, not the original, is the one passed to reference removal.
                user = await _userDatabase.SaveAsync(user.Delete(),cancellationToken).ConfigureAwait(false);
                await RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
            }
        }
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Fetches every timeline and keeps those owned by the user; each is deleted with
            // "DeleteUser" passed along.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.OwnerId == userId);
            foreach (var timeline in timelines)
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }
        public async Task RemoveUserIntervalsFromGlobalWorkTimeExceptionsAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            // With OpenIdConnect and multitenancy enabled the default updater is used, otherwise
            // the global-scope one.
            using var settingsUpdater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.Get<bool>("multitenancy.enabled")
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            var globalWorkTimeExceptions = settingsUpdater.GetWorkTimeCustomWorkTime();
            // Keys match on the text before the first underscore, so for user 42 a key "42_x" is
            // removed but "420_x" is not.
            var exceptionsToRemove = globalWorkTimeExceptions.Where(x => x.Key.Split('_')[0] == userId.ToString()).ToArray();
            // Settings are committed only when at least one exception was removed.
            if (exceptionsToRemove.Any())
            {
                globalWorkTimeExceptions.RemoveRange(exceptionsToRemove);
                settingsUpdater.SetWorkTimeCustomWorkTime(globalWorkTimeExceptions);
                await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
