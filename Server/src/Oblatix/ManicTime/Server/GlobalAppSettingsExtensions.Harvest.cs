/*
 * The Harvest client secret and refresh token are kept protected and go through the given
 * ISecretProtector on the way out, while the plain settings are returned as stored.
 */
using ManicTime.Server.Plugins.Harvest.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>The Harvest plug-in's settings; the secrets come back unprotected.</summary>
public static partial class GlobalAppSettingsExtensions
{
    public static HarvestConfiguration GetHarvestConfiguration(this GlobalAppSettingsSnapshot snapshot, ISecretProtector secretProtector)
    {
        var configuration = snapshot.Get<HarvestConfiguration>("harvest.configuration");
        // Missing configuration or no secret: returned as is; otherwise a `with` copy, so the
        // snapshot's record keeps the protected value.
        return configuration?.ClientSecret == null ? configuration : configuration with { ClientSecret = secretProtector.Unprotect(configuration.ClientSecret) };
    }

    public static HarvestAdminUser GetHarvestAdminUser(this GlobalAppSettingsSnapshot snapshot, ISecretProtector secretProtector)
    {
        var adminUser = snapshot.Get<HarvestAdminUser>("harvest.adminUser");
        // Same rule as the configuration, for the refresh token.
        return adminUser?.RefreshToken == null ? adminUser : adminUser with { RefreshToken = secretProtector.Unprotect(adminUser.RefreshToken) };
    }

    public static HarvestSettings GetHarvestSettings(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<HarvestSettings>("harvest.settings");
}
