/*
 * Supports user lifecycle and licensing: it removes a user's custom work-time settings, builds new
 * user sources, deactivates users and checks the licensed user count and per-user permissions. The
 * license check loads the shared cached user list on first use.
 */
namespace Oblatix.ManicTime.Server.Users;

using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared;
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

public partial class UserService: IUserService
{
    async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        // Fetches every custom work-time setting and filters by owner in memory. Deletions run one
        // at a time, in order.
        CustomWorkTimeSettings[] settings = await _settingsAdministration.GetAllCustomWorkTimeSettingsAsync(cancellationToken);

        foreach (CustomWorkTimeSettings customWorkTimeSetting in settings.Where(t => t.OwnerId == userId))
        {
            await _settingsAdministration.DeleteCustomWorkTimeSettingsAsync(customWorkTimeSetting.CustomWorkTimeSettingsId, cancellationToken);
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
        // The caller's object is changed before saving, so it shows Deactivated even if the save
        // fails.
        serverUser.Status = EmployeeStatus.Deactivated;
        return await _userDatabase.SaveUserAsync(serverUser, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        if (_allUsers == null)
        {
            // Loads the user cache on demand, so the first call may touch storage.
            await RefreshUsersAndGroupsAsync(cancellationToken);
        }

        // Deleted users don't count toward the limit, and a cache that is still empty after
        // refreshing allows the action. Example: 10 active users with a limit of 10 gives 10 < 10,
        // so false.
        return _allUsers == null || _allUsers.Count(t => !t.Deleted) < _licenseSettingsService.GetLicenseUsersLimit();
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // Asks for the operations of this single user and reads that user's entry by its id.
        return (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken))[user.UserId].Contains(serverUserOperation);
    }
}
