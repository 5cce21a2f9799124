namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The tracker's settings file of the current format, which the setup page makes and keeps under
/// the deploymentContent settings key. _override "forbid" tells the tracker that its user can't
/// change these settings.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto Paths { get; set; }
    public ClientSettingsServerDto Server { get; set; }
    public string _override { get; set; }
}

public class ClientSettingsPathsDto
{
    public string DataDir { get; set; }
}

/// <summary>The server the tracker sends to: AccessToken under the server's own sign-in, Username and Password under Windows sign-in.</summary>
public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
}
