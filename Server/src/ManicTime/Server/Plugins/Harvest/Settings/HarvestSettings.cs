namespace ManicTime.Server.Plugins.Harvest.Settings;

/// <summary>
/// The plug-in's OAuth client at Harvest (setting harvest.configuration) and the base URLs of
/// Harvest's identity service (token) and API; ClientSecret is stored protected by ISecretProtector.
/// </summary>
public record HarvestConfiguration
{
    public string ClientId { get; init; }
    public string ClientSecret { get; init; }
    public string IdBaseUrl { get; init; } = "https://id.getharvest.com";
    public string ApiBaseUrl { get; init; } = "https://api.harvestapp.com";
}

/// <summary>
/// The Harvest account and the refresh token of an admin user of it (setting harvest.adminUser);
/// RefreshToken is stored protected by ISecretProtector.
/// </summary>
public record HarvestAdminUser
{
    public string AccountId { get; init; }
    public string RefreshToken { get; init; }
}

/// <summary>How Harvest tasks become tags (setting harvest.settings): the tags put first.</summary>
public record HarvestSettings
{
    public string[] StartingTags { get; init; }
}
