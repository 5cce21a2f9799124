using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>Named settings read from a snapshot and written through an updater.</summary>
public static partial class GlobalAppSettingsExtensions
{
    /// <summary>How users sign in: AuthenticationType.ManicTime (the default) or Windows.</summary>
    public static string AuthenticationType(this GlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("authentication.type") ?? Shared.AppSettings.AuthenticationType.ManicTime;

    /// <summary>The settings the server hands to its tracker clients.</summary>
    public static ClientSettingsJson GetClientSettings(GlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<Newtonsoft.Json.Linq.JObject>(ClientSettingsJson.Key));
}
