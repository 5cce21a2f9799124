using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;

    public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet("")]
    public object Get(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // The snapshot gives the currently stored deployment file, or null when none has been
        // saved, in which case the action returns null.
        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
        if (deploymentFile is null)
        {
            return null;
        }

        // Passwords are stripped before the file is converted into the settings object sent back
        // to the browser.
        DeploymentFileHelper.StripPasswordsFromJson(deploymentFile, true);
        return DeploymentFile.JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
    }

    [Authorize]
    [HttpGet("checkUser")]
    public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        // A ModifyNotAllowed token is answered with true without contacting any domain.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return true;
        }

        var validationSucceeded = false;
        DeploymentFile.JsonDeploymentFile deploymentFile = null;
        try
        {
            if (string.IsNullOrEmpty(clientUsername))
            {
                return false;
            }

            string[] clientUsernameSplit = clientUsername.Split('\\');
            if (clientUsernameSplit.Length != 2)
            {
                return false;
            }

            // When the client password is not being changed, the typed password is ignored and the
            // stored server password is validated instead; it is null when there is no stored file
            // or no Server section.
            if (!updateClientPassword)
            {
                var globalAppSettings = _globalAppSettings.GetSnapshot();
                deploymentFile = globalAppSettings.GetDeploymentFile();
                if (deploymentFile != null)
                {
                    DeploymentFileHelper.StripPasswordsFromJson(deploymentFile, false);
                }
                clientPassword = deploymentFile?.Server?.Password;
            }

            // The part before the backslash selects the domain context and the part after it is
            // the account name that gets validated.
            var principalContext = new PrincipalContext(ContextType.Domain, clientUsernameSplit[0]);
            try
            {
                validationSucceeded =
                    principalContext.ValidateCredentials(clientUsernameSplit[1], clientPassword);
            }
            finally
            {
                // Disposing in finally releases the context even when ValidateCredentials throws.
                principalContext?.Dispose();
            }
        }
        catch (Exception e)
        {
            // Any failure, such as an unreachable domain, is logged and reported to the caller as
            // false rather than as an error.
            ApplicationLog.WriteError(e);
            validationSucceeded = false;
        }

        return validationSucceeded;
    }

    [Authorize]
    [HttpPost("")]
    public async Task<object> Post(
        string licenseType,
        string licenseName,
        string licenseKey,
        string serverUrl,
        bool publishTagTimeline,
        bool publishTagTimelineLegacy,
        bool publishComputerUsageTimeline,
        bool publishApplicationsTimeline,
        bool publishDocumentsTimeline,
        bool publishScreenshots,
        string loadTagsFromServerOption,
        string publishInterval,
        bool hideIcon,
        string password,
        bool allowUserSettingsEdit,
        bool allowUserOffTheRecord,
        string dataFolderOption,
        string dataFolder,
        bool checkForNewVersion,
        int awayWhenInactiveFor,
        bool showAwayView,
        bool enableScreenshots,
        bool trackPrivateBrowsing,
        bool trackingScheduleEnabled,
        string[] trackingScheduleWeekdays,
        string trackingScheduleFrom,
        string trackingScheduleTo,
        string applicationTracking,
        string applicationsList,
        string webSiteTracking,
        string webSitesList,
        string logOnAs,
        string clientUsername,
        string clientPassword,
        bool updateClientPassword,
        bool updatePassword)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
        var newDeploymentFile = new DeploymentFile.JsonDeploymentFile();

        // A custom data folder is written only when one was actually entered; otherwise Paths
        // keeps its default.
        if (dataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(dataFolder))
            {
                newDeploymentFile.Paths = new DeploymentFile.PathsSettings {DataDir = dataFolder};
            }
        }

        if (hideIcon)
        {
            newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
        }

        // The database password is trimmed, and a blank or whitespace-only value leaves the
        // Database section unset. SaveSetupSettingsJsonAsync may still replace a value set here.
        if (!string.IsNullOrEmpty(password?.Trim()))
        {
            newDeploymentFile.Database = new DeploymentFile.DatabaseSettings {Password = password.Trim()};
        }

        newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;
        // The coming-from-away notification is enabled only while the tray icon stays visible.
        newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
        newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;
        newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
        ParseJsonTrackingLists(newDeploymentFile, applicationTracking, applicationsList, webSiteTracking,
            webSitesList);
        newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
        newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
        ParseJsonTrackingSchedule(newDeploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom,
            trackingScheduleTo);

        // A real license needs both a non-blank name and key and is stored as name, newline, key,
        // so "Name" and "Key" become "Name\nKey"; any other license type leaves License unset.
        if (licenseType == "license")
        {
            if (!string.IsNullOrEmpty(licenseKey?.Trim()))
            {
                if (!string.IsNullOrEmpty(licenseName?.Trim()))
                {
                    newDeploymentFile.Licensing.License = licenseName.Trim() + '\n'.ToString() + licenseKey.Trim();
                }
            }
        }
        else if (licenseType == "trial")
        {
            newDeploymentFile.Licensing.License = "trial";
        }

        newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

        // The whole server section, including the publishing, sync and login options below, is
        // skipped when no server URL is given.
        if (!string.IsNullOrEmpty(serverUrl?.Trim()))
        {
            var server = new SettingsServer {Url = serverUrl.Trim()};
            var timelines = new System.Collections.Generic.List<SettingsServerTimelineDto>();
            if (publishTagTimeline)
            {
                // Only the tags timeline gets a Home, "server", and only when the legacy option is
                // off; the other timelines always use a null Home.
                timelines.Add(new SettingsServerTimelineDto
                    {Home = publishTagTimelineLegacy ? null : "server", SchemaName = "ManicTime/Tags"});
            }

            if (publishComputerUsageTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto {Home = null, SchemaName = "ManicTime/ComputerUsage"});
            }

            if (publishApplicationsTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto {Home = null, SchemaName = "ManicTime/Applications"});
            }

            if (publishDocumentsTimeline)
            {
                timelines.Add(new SettingsServerTimelineDto {Home = null, SchemaName = "ManicTime/Documents"});
            }

            server.Timelines = timelines.ToArray();
            server.PublishScreenshots = publishScreenshots;
            // A non-numeric interval leaves SyncInterval at its default instead of failing the
            // request.
            if (int.TryParse(publishInterval, out var publishIntervalNumber))
            {
                server.SyncInterval = publishIntervalNumber;
            }

            // "skip" leaves ApproveTagsType unset; any other option is mapped by
            // ApprovedTagTypeMapper.
            if (loadTagsFromServerOption != "skip")
            {
                server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
            }

            // Credentials are stored only for a custom logon with a non-blank username. The raw
            // client password set here may be replaced during the save.
            if (logOnAs == "custom")
            {
                if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                {
                    server.Username = clientUsername.Trim();
                    server.Password = clientPassword;
                }
            }

            newDeploymentFile.Server = server;
        }

        // The save is passed CancellationToken.None, so it does not use the request's cancellation
        // token.
        DeploymentFile.JsonDeploymentFile savedDeploymentFile = await SaveSetupSettingsJsonAsync(
            newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

        // The XML is built from the file returned by the save, so it carries passwords in the same
        // form the save produced.
        var manicTimeSettingsXml = new MemoryXmlSerializer<ManicTimeSettings>()
            .Serialize(DeploymentFile.JsonDeploymentFile.CreateManicTimeSettingsFromJson(savedDeploymentFile), false,
                true, true);

        var manicTimeMemoryStream = new MemoryStream(new UTF8Encoding(true).GetBytes(manicTimeSettingsXml));
        Response.ContentType = MediaTypes.ApplicationXml;
        // Content-Disposition makes the browser download the response as ManicTimeSettings.xml.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
        return manicTimeMemoryStream;
    }

    private async Task<DeploymentFile.JsonDeploymentFile> SaveSetupSettingsJsonAsync(
        DeploymentFile.JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
        // The previous file is read before the update so its passwords can be carried over into
        // the new one.
        var previousDeploymentFile = globalAppSettingsSnapshot.GetDeploymentFile();
        if (previousDeploymentFile != null)
        {
            DeploymentFileHelper.StripPasswordsFromJson(previousDeploymentFile, false);
        }

        // When the client password is not being changed, a server without a username gets a null
        // password. A server with a username keeps the previously stored server password, or null
        // if there was no previous file or Server section.
        if (!updateClientPassword)
        {
            if (newDeploymentFile.Server != null)
            {
                newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                    ? null
                    : previousDeploymentFile != null
                        ? previousDeploymentFile.Server?.Password
                        : null;
            }
        }

        // A database password entered while updatePassword is false is swapped for the previously
        // stored one, or null if there was none. When no password was entered, the section stays
        // as built.
        if (!updatePassword)
        {
            if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
            {
                newDeploymentFile.Database.Password = previousDeploymentFile?.Database?.Password;
            }
        }

        // Protection runs before the ModifyNotAllowed check, so the committed file and the one
        // returned for download both go through ProtectPasswordsInJson.
        DeploymentFileHelper.ProtectPasswordsInJson(newDeploymentFile);
        // A ModifyNotAllowed token gets the built file back without anything being committed.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return newDeploymentFile;
        }

        // The global-scope updater is held by a using declaration and is disposed at the end of
        // the method, after CommitAsync.
        using var globalAppSettingsUpdater =
            await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        globalAppSettingsUpdater.SetDeploymentFile(newDeploymentFile);
        await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return newDeploymentFile;
    }

    private string[] SplitTrackingList(string s)
    {
        // A null list returns null rather than an empty array, so the matching tracking list stays
        // unset; each remaining entry is trimmed.
        return s?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
    }

    private void ParseJsonTrackingSchedule(DeploymentFile.JsonDeploymentFile jsonDeploymentFile,
        bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom,
        string trackingScheduleTo)
    {
        // The schedule is only written when it is enabled and weekdays were sent; otherwise
        // Tracking.Schedule is left untouched.
        if (!trackingScheduleEnabled || trackingScheduleWeekdays is null)
        {
            return;
        }

        // TimeSpan.Parse and int.Parse are not guarded, so a missing or malformed time or weekday
        // throws out of Post. Each chosen day gets the same single window formatted as hh:mm, e.g.
        // "9:00" becomes "09:00".
        var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
        var trackTo = TimeSpan.Parse(trackingScheduleTo);
        jsonDeploymentFile.Tracking.Schedule = new Oblatix.ManicTime.Shared.UserSettings.Dto.Common.TrackingScheduleDto();
        jsonDeploymentFile.Tracking.Schedule.Days =
            trackingScheduleWeekdays.Select(d =>
                    new Oblatix.ManicTime.Shared.UserSettings.Dto.Common.Day(int.Parse(d),
                        new Oblatix.ManicTime.Shared.UserSettings.Dto.Common.TrackingEnabledDto[]
                        {
                            new Oblatix.ManicTime.Shared.UserSettings.Dto.Common.TrackingEnabledDto(
                                trackFrom.ToString(@"hh\:mm"),
                                trackTo.ToString(@"hh\:mm"))
                        }))
                .ToArray();
    }

    private void ParseJsonTrackingLists(DeploymentFile.JsonDeploymentFile jsonDeploymentFile, string applicationTracking,
        string applicationsList, string webSiteTracking, string webSitesList)
    {
        // The lists object is only created when at least one of the two modes is not "all", and
        // child processes are never included. Modes other than "only" or "except" leave that list
        // unset. For example, applications "all" with websites "only" fills just WebsiteWhitelist.
        if (applicationTracking != "all" || webSiteTracking != "all")
        {
            jsonDeploymentFile.Tracking.TrackingLists = new Oblatix.ManicTime.Shared.UserSettings.Dto.Common.TrackingListsDto()
            { IncludeChildProcesses = false };
            if (applicationTracking == "only")
            {
                jsonDeploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
            }
            else if (applicationTracking == "except")
            {
                jsonDeploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
            }

            if (webSiteTracking == "only")
            {
                jsonDeploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
            }
            else if (webSiteTracking == "except")
            {
                jsonDeploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
            }
        }
    }
}
