/*
 * Authenticates API requests by a bearer token: non-API requests get no result, and API requests
 * must carry an Authorization header of the form Bearer followed by the token. The token is
 * encrypted with TripleDesCipher and looked up in UserCache; an unknown token or a user with a
 * LockSecret fails, otherwise a principal with the user's name and key is issued under the OAuth
 * scheme.
 */
using System.Security.Claims;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
{
    private readonly UserCache _userCache;

    public RopcgAuthenticationHandler(
        UserCache userCache,
        IOptionsMonitor<RopcgAuthenticationOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder) : base(options, logger, encoder)
    {
        _userCache = userCache;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!ApiHelper.IsApiRequest(Request))
        {
            return AuthenticateResult.NoResult();
        }

        var authHeader = Request.Headers[HeaderNames.Authorization].ToString();

        // Appended for every API request, even successful ones; RopcgResponseMiddleware keys on
        // this header to rewrite 401 replies.
        Response.Headers.Append(HeaderNames.WWWAuthenticate, $"Bearer");

        if (string.IsNullOrEmpty(authHeader))
        {
            return AuthenticateResult.Fail("Authorization header is not present.");
        }

        if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.Fail("Invalid authorization header.");
        }

        // The prefix test ignores case, so "bearer abc" also passes; for "Bearer  abc " the token
        // is "abc".
        var token = authHeader.Substring("Bearer ".Length).Trim();

        if (string.IsNullOrEmpty(token))
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        var ticket = await CreateTicketAsync(token);

        if (ticket == null)
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        return AuthenticateResult.Success(ticket);
    }

    protected virtual async Task<AuthenticationTicket> CreateTicketAsync(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // Tokens are matched in encrypted form, so this works only if encryption gives the same
        // output as when the token was stored.
        var accessToken = TripleDesCipher.Encrypt(token);

        var user = _userCache.GetByAccessToken(accessToken);

        if (user == null)
        {
            return null;
        }

        // Users with a LockSecret are rejected the same way as unknown tokens.
        if (user.LockSecret != null)
        {
            return null;
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.Name),
            new(ClaimTypes.NameIdentifier, user.UserKey)
        };

        var identity = new ClaimsIdentity(claims, "Token");

        var ticket = new AuthenticationTicket(
            new ClaimsPrincipal(identity),
            new AuthenticationProperties
            {
                IsPersistent = false,
                AllowRefresh = false
            },
            ServerAuthenticationSchemes.OAuth
        );

        return ticket;
    }
}
