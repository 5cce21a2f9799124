namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>The applications (process names) and web sites the tracker tracks only, or tracks all but.</summary>
public class TrackingListsDto
{
    public bool IncludeChildProcesses { get; set; }
    public string[] ProcessWhitelist { get; set; }
    public string[] ProcessBlacklist { get; set; }
    public string[] WebsiteWhitelist { get; set; }
    public string[] WebsiteBlacklist { get; set; }
}
