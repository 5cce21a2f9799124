using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Membership;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>The fields that the merged copies of UserService read under their own names.</summary>
public partial class UserService
{
    private readonly SettingsAdministration _settingsAdministration;
    private readonly UserCredentialsManager _userCredentialsManager;
    private ServerUser[] _allUsers;

    private IUserDatabase _userAdministration => _userDatabase;
    private LicenseResolver _licenseSettingsService => _licenseReader;
    private GlobalAppSettings _globalAppSettingsUpdater => _globalAppSettings;

    private async Task RefreshUsersAndGroupsAsync(CancellationToken cancellationToken) =>
        _allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
}
