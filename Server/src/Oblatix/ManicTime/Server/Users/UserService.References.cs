/*
 * Removes everything stored for a user, one store after another, and deletes the user record last.
 * Timelines, server roles, leaves, notifications, annual leaves and (when multitenancy is enabled)
 * tenant leave types and tag combination lists are deleted inside a user context scope built for
 * that user. Team memberships, custom work time settings, screenshots and user-scoped settings are
 * then removed after that scope has closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared;
using System.Linq;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using var p = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllUserReferences));

            // The context is built for the user being removed, with no authorization token and
            // settings scopes for that user's id, so the calls inside this block run as that user.
            using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId))))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                var leaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // A leave is selected if its user list contains this user at all, and the whole
                // leave is deleted, including when other users are also listed on it.
                var userLeaves = leaves.Where(x => x.UserIds.Contains(user.UserId)).ToArray();
                foreach (var leave in userLeaves)
                {
                    // Each delete is passed CancellationToken.None, so once the leaves have been
                    // fetched, cancelling the caller's token does not stop these deletions.
                    await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                // With multitenancy enabled, every leave type and tag combination list for the
                // current tenant is deleted too.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Only members of type User with a matching id count, so a team is saved again
                // only when it actually held this user.
                if (team.Members.Any(x => x.Type == TeamMemberType.User && x.ObjectId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // The updater is limited to the "User" scope for this user's id; deleting every root
            // key has no lasting effect until CommitAsync runs.
            var updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false);
            using (updater)
            {
                foreach (var key in updater.GetAllRootKeys())
                {
                    updater.Delete(key);
                }

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Delete user record
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
