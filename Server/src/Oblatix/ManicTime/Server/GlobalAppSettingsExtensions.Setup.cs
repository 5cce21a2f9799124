/*
 * Each setting has a getter on the snapshot and a setter on the updater that share one key
 * constant, so a read finds what the matching write stored.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>The tracker's settings file that the setup pages made: the current format and the obsolete one.</summary>
public static partial class GlobalAppSettingsExtensions
{
    /// <summary>
    /// The current DeploymentFileDto and the obsolete JsonDeploymentFile are stored under separate
    /// keys; setting one leaves the other untouched.
    /// </summary>
    private const string DeploymentContentKey = "deploymentContent";
    private const string DeploymentFileKey = "deploymentFile";

    public static DeploymentFileDto GetDeploymentContent(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>(DeploymentContentKey);

    public static void SetDeploymentContent(this GlobalAppSettingsUpdater updater, DeploymentFileDto deploymentFile) => updater.Set(DeploymentContentKey, deploymentFile);

    public static JsonDeploymentFile GetDeploymentFile(this GlobalAppSettingsSnapshot snapshot) => snapshot.Get<JsonDeploymentFile>(DeploymentFileKey);

    public static void SetDeploymentFile(this GlobalAppSettingsUpdater updater, JsonDeploymentFile deploymentFile) => updater.Set(DeploymentFileKey, deploymentFile);
}
