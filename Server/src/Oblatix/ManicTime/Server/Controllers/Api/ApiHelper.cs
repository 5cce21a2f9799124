namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    /// <summary>The API paths, /api/... and /ui-api/..., all of which sign in with a bearer token.</summary>
    public static bool IsApiRequest(HttpRequest request) =>
        request.Path.StartsWithSegments("/api") || request.Path.StartsWithSegments("/ui-api");
}
