using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    string Token();
}

/// <summary>Absolute links of this server, from the request's scheme and host.</summary>
public class Uris(IHttpContextAccessor httpContextAccessor, IOptions<RopcgOptions> ropcgOptions) : IUris
{
    public string Token()
    {
        var request = httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{ropcgOptions.Value.TokenPath}";
    }
}
