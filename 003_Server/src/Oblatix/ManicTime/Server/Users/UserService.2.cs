namespace Oblatix.ManicTime.Server.Users;

using Microsoft.Extensions.Logging;
using Server.Users.Creation;
using Oblatix.ManicTime.Shared;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Threading;
using System;
using System.Runtime.Versioning;
using Server.Utils;

public partial class UserService: IUserService
{
    /// <inheritdoc />
    public Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        return ChangeUserEmailPrivateAsync(userId, email, cancellationToken);
    }

    /// <inheritdoc />
    public Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        return RemoveAllExpiredPasswordResetsPrivateAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        return SetMailErrorPrivateAsync(userId, mailError, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Only users with a directory key can be matched; local users without one are left
        // unchanged.
        var userKey = user.UserKey;
        if (string.IsNullOrEmpty(userKey))
            return;

        WindowsUser? windowsUser = await _windowsUserService.GetUserFromDirectoryByKeyAsync(userKey, cancellationToken);

        // A key the directory no longer resolves leaves the user as stored rather than clearing
        // its details.
        if (windowsUser == null)
            return;

        if (user.Username != windowsUser.Username)
        {
            // Another user may already hold the directory's current username; it is removed, with
            // its timelines and custom work-time settings, before the rename so no two users share
            // one username.
            var conflictingUser = _allUsers
                .FirstOrDefault(u => u.Username == windowsUser.Username);

            if (conflictingUser != null)
            {
                // References go first: timelines and work-time settings owned by the conflicting
                // user's id are deleted before the user row itself.
                await RemoveAllUserReferencesAsync(conflictingUser, cancellationToken).ConfigureAwait(false);
                await _userAdministration.DeleteUserAsync(conflictingUser, cancellationToken);
            }

            // Update username
            user.Username = windowsUser.Username;
        }

        // Update user details (DisplayName, Status)
        user.DisplayName = windowsUser.DispayName;
        user.Status = windowsUser.Status;

        // Persist changes
        await _userAdministration.SaveUserAsync(user, cancellationToken);
    }

    async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }

    async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        CustomWorkTimeSettings[] settings = await _settingsAdministration.GetAllCustomWorkTimeSettingsAsync(cancellationToken);

        foreach (CustomWorkTimeSettings customWorkTimeSetting in settings.Where(t => t.OwnerId == userId))
        {
            await _settingsAdministration.DeleteCustomWorkTimeSettingsAsync(customWorkTimeSetting.CustomWorkTimeSettingsId, cancellationToken);
        }
    }

    async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Every timeline is fetched and filtered here by owner id; each match is deleted with its
        // own call.
        Timeline[] result = await _dataAdministration.GetAllTimelinesAsync(0, cancellationToken);

        foreach (Timeline timeline in result.Where(t => t.OwnerId == userId))
        {
            await _dataAdministration.DeleteTimelineAsync(timeline.TimelineId, cancellationToken);
        }
    }

    /// <inheritdoc />
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <inheritdoc />
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Deactivation only changes status and saves; the user and the data they own are kept.
        serverUser.Status = EmployeeStatus.Deactivated;
        return await _userAdministration.SaveUserAsync(serverUser, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // The user cache is filled lazily on first use.
        if (_allUsers == null)
        {
            await RefreshUsersAndGroupsAsync(cancellationToken);
        }

        // Only users not marked deleted count toward the limit. If the list still cannot be
        // loaded, the check passes rather than blocking creation. Example: a limit of 10 with 9
        // active and 3 deleted users gives 9 < 10, so true.
        return _allUsers == null || _allUsers.Count(t => !t.Deleted) < _licenseSettingsService.GetLicenseUsersLimit();
    }

    /// <inheritdoc />
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        if (_allUsers == null)
        {
            await RefreshUsersAndGroupsAsync(cancellationToken).ConfigureAwait(false);
        }

        // Permissions are judged against the full cached user list and the
        // manager-to-administrator mode, not only the users passed in.
        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(currentUserId, _allUsers, _managersToAdministratorsMode);

        // ToDictionary throws if the same user id appears twice in the input.
        var result = users.ToDictionary(u => u.UserId, u => usersOperatinBuilder.GetAllowedOperations(u));
        return result;
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // Evaluates a single user through the batch path, so the result matches what
        // GetAllowedOperationsAsync would report for that user.
        return (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken))[user.UserId].Contains(serverUserOperation);
    }
}
