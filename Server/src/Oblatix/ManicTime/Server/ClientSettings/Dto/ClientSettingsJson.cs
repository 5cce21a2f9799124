using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The client settings tree, stored under the clientSettings key of a scope.</summary>
public class ClientSettingsJson(JObject json)
{
    public const string Key = "clientSettings";

    public ClientSettingsDto DeserializeGlobal() => json?.ToObject<ClientSettingsDto>() ?? new ClientSettingsDto();
}

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string License { get; set; }
}
