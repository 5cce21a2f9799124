/*
 * Lets Settings code call AuthenticationType on a snapshot by forwarding to the Server namespace's
 * extension.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class GlobalAppSettingsExtensions
{
    public static string AuthenticationType(this GlobalAppSettingsSnapshot snapshot) => Server.GlobalAppSettingsExtensions.AuthenticationType(snapshot);
}
