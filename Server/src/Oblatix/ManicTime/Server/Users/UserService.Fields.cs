/*
 * Fields of UserService, including the array of users that RefreshUsersAndGroupsAsync reloads.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Membership;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>The service's other fields, and the cached list of all users.</summary>
public partial class UserService
{
    private readonly SettingsAdministration _settingsAdministration;
    private readonly UserCredentialsManager _userCredentialsManager;
    /// <summary>
    /// Includes users marked as deleted; it stays stale until the next refresh.
    /// </summary>
    private ServerUser[] _allUsers;

    /// <summary>
    /// Another name for the license reader field.
    /// </summary>
    private LicenseResolver _licenseSettingsService => _licenseReader;

    /// <summary>
    /// Replaces the whole array in one assignment.
    /// </summary>
    private async Task RefreshUsersAndGroupsAsync(CancellationToken cancellationToken) =>
        _allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
}
