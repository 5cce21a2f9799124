/*
 * Turns the obsolete JSON settings file into the ManicTimeSettings the tracker receives,
 * unprotecting the two passwords it holds along the way. Grouped settings classes mirror the
 * file's sections. An extension check rejects files of this format wherever the obsolete format is
 * not allowed.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The tracker's settings file of the obsolete format, kept under the deploymentFile settings key
/// with its passwords protected (DeploymentFileHelper); the tracker gets it as ManicTimeSettings XML.
/// </summary>
public class JsonDeploymentFile
{
    public PathsSettings Paths { get; set; }
    public DatabaseSettings Database { get; set; }
    /// <summary>
    /// These six groups start out as empty instances, and CreateManicTimeSettingsFromJson reads
    /// them without null checks. Paths, Database and Server have no default, so it checks them with
    /// ?. or == null.
    /// </summary>
    public GeneralSettings General { get; set; } = new();
    public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
    public ScreenshotsSettings Screenshots { get; set; } = new();
    public TrackingSettings Tracking { get; set; } = new();
    public LicensingSettings Licensing { get; set; } = new();
    public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();
    public SettingsServer Server { get; set; }

    /// <summary>
    /// The `with` copy gets the unprotected password while the stored file's Server keeps its
    /// protected one. A null Database or Server gives a null DatabasePassword or Server.
    /// </summary>
    public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile deploymentFile) => new()
    {
        DataDir = deploymentFile.Paths?.DataDir,
        DatabasePassword = DeploymentFileHelper.Unprotect(deploymentFile.Database?.Password),
        License = deploymentFile.Licensing.License,
        AllowEdit = deploymentFile.General.AllowEdit,
        ShowTrayIcon = deploymentFile.PrivacyAndNotifications.ShowTrayIcon,
        ComingFromAwayNotification = deploymentFile.PrivacyAndNotifications.ComingFromAwayNotification,
        EnableScreenshots = deploymentFile.Screenshots.EnableScreenshots,
        TrackPrivateBrowsing = deploymentFile.Tracking.TrackPrivateBrowsing,
        AllowOffTheRecord = deploymentFile.Tracking.AllowOffTheRecord,
        AwayWhenInactiveFor = deploymentFile.Tracking.AwayWhenInactiveFor,
        TrackingSchedule = deploymentFile.Tracking.Schedule,
        TrackingLists = deploymentFile.Tracking.TrackingLists,
        Upgrade = new ManicTimeSettingsUpgrade { Check = deploymentFile.AutomaticVersionCheck.Enabled },
        Server = deploymentFile.Server == null
            ? null
            : deploymentFile.Server with { Password = DeploymentFileHelper.Unprotect(deploymentFile.Server.Password) }
    };
}

public class PathsSettings
{
    public string DataDir { get; set; }
}

public class DatabaseSettings
{
    public string Password { get; set; }
}

public class GeneralSettings
{
    public bool AllowEdit { get; set; }
}

public class PrivacyAndNotificationsSettings
{
    /// <summary>
    /// A new group shows the tray icon unless it is set otherwise.
    /// </summary>
    public bool ShowTrayIcon { get; set; } = true;
    public bool ComingFromAwayNotification { get; set; }
}

public class ScreenshotsSettings
{
    public bool EnableScreenshots { get; set; }
}

public class TrackingSettings
{
    public bool TrackPrivateBrowsing { get; set; }
    public bool AllowOffTheRecord { get; set; }
    public int AwayWhenInactiveFor { get; set; }
    public TrackingScheduleDto Schedule { get; set; }
    public TrackingListsDto TrackingLists { get; set; }
}

public class LicensingSettings
{
    public string License { get; set; }
}

public class AutomaticVersionCheckSettings
{
    public bool Enabled { get; set; }
}

/// <summary>Which format a stored settings file is of: DeploymentFileDto is the current one, JsonDeploymentFile the obsolete one.</summary>
public static class DeploymentFileFormat
{
    /// <summary>Throws when the file is of the obsolete format where obsoleteAllowed is false; a missing file passes.</summary>
    public static void AssertIsObsoleteDeploymentFile(this object deploymentFile, bool obsoleteAllowed)
    {
        // A null or any other object is not a JsonDeploymentFile and passes. With obsoleteAllowed
        // true, nothing ever throws.
        if (!obsoleteAllowed && deploymentFile is JsonDeploymentFile)
            throw new OperationValidationException("The stored client setup is of the obsolete format.");
    }

    public static void AssertDeploymentFileIsNotObsolete(this object deploymentFile) => deploymentFile.AssertIsObsoleteDeploymentFile(false);
}
