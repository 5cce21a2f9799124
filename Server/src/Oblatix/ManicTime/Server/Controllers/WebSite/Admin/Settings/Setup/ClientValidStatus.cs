using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>Whether the tracker can sign in as the user the setup names; answered by name.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Success,
    Invalid,
    ChangePassword
}
