/*
 * Checks that a plain GET to the token endpoint is refused with status 400 and a JSON body whose
 * error field reads invalid_request.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

[Collection(nameof(ServerCollection))]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task TokenEndpointAnswersInvalidRequestToAGet()
    {
        var response = await server.CreateClient().GetAsync("/api/token");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("invalid_request", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]);
    }
}
