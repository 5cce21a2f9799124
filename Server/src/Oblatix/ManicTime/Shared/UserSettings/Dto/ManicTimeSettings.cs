/*
 * Plain settable properties that mirror the tracker's settings file. Nested objects hold the
 * tracking schedule, the tracking lists, the upgrade check and the publishing server.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The tracker's settings file in XML (ManicTimeSettings.xml), as the obsolete setup page hands it out.</summary>
public class ManicTimeSettings
{
    public string DataDir { get; set; }
    public string DatabasePassword { get; set; }
    public string License { get; set; }
    public bool AllowEdit { get; set; }
    public bool ShowTrayIcon { get; set; }
    public bool ComingFromAwayNotification { get; set; }
    public bool EnableScreenshots { get; set; }
    public bool TrackPrivateBrowsing { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public int AwayWhenInactiveFor { get; set; }
    public TrackingScheduleDto TrackingSchedule { get; set; }
    public TrackingListsDto TrackingLists { get; set; }
    public ManicTimeSettingsUpgrade Upgrade { get; set; }
    /// <summary>
    /// This block carries the publishing URL, the timelines and the optional sign-in, as defined by
    /// SettingsServer.
    /// </summary>
    public SettingsServer Server { get; set; }
}

public class ManicTimeSettingsUpgrade
{
    public bool Check { get; set; }
}
