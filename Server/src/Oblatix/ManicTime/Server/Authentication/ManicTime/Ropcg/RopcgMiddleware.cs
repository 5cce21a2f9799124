/*
 * Serves a password-grant token endpoint at the configured TokenPath and passes every other
 * request on to the next middleware. A valid request is a form POST with grant_type password plus
 * username and password; the user is looked up by lowercased username, the password verified, and
 * the user's stored token decrypted and returned as JSON. Every failure gets a 400 with an error
 * code and no description, and every reply carries WWW-Authenticate: Bearer.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgMiddleware
{
    private readonly RequestDelegate _next;
    private readonly RopcgOptions _options;

    public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
        // Ordinal comparison, so the path's case must match TokenPath exactly.
        if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
        {
            await _next(context);

            return;
        }

        // Checked before reading Form, which throws for bodies that are not form content; the
        // method test is case-sensitive.
        if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
        {
            await WriteResponseAsync(context, 400,
                new RopcgResponse { Error = RopcgConstants.Errors.InvalidRequest }, CancellationToken.None);

            return;
        }

        // A missing field gives null and a repeated field gives its values joined by commas, so
        // either fails the equality check.
        var grantType = (string)context.Request.Form[RopcgConstants.Parameters.GrantType];

        if (grantType != RopcgConstants.GrantTypes.Password)
        {
            await WriteResponseAsync(context, 400,
                new RopcgResponse { Error = RopcgConstants.Errors.UnsupportedGrantType }, CancellationToken.None);

            return;
        }

        var username = (string)context.Request.Form["username"];
        var password = (string)context.Request.Form["password"];

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            await WriteResponseAsync(context, 400,
                new RopcgResponse { Error = RopcgConstants.Errors.InvalidRequest }, CancellationToken.None);

            return;
        }

        var (isAuthenticated, token) = await TryAuthenticateAsync(username, password, userDatabase,
            passwordHasher, CancellationToken.None);

        // Unknown user, locked user, wrong password and missing stored token all give the same
        // invalid_grant reply.
        if (!isAuthenticated)
        {
            await WriteResponseAsync(context, 400,
                new RopcgResponse { Error = RopcgConstants.Errors.InvalidGrant }, CancellationToken.None);

            return;
        }

        await WriteResponseAsync(context, 200,
            new RopcgResponse { Token = token }, CancellationToken.None);
    }

    private async Task WriteResponseAsync(HttpContext context, int statusCode, object response,
        CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("RopcgMiddleware.WriteResponse");

        context.Response.Headers.Append(HeaderNames.WWWAuthenticate, $"Bearer");
        context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);

        context.Response.StatusCode = statusCode;

        await context.Response.WriteAsync(
            JsonConvert.SerializeObject(response, new JsonSerializerSettings { Formatting = Formatting.Indented }), cancellationToken);
    }

    private async Task<(bool, string)> TryAuthenticateAsync(string username,
        string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken)
    {
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken);

        // SingleOrDefault throws if more than one user matches the key.
        var user = users.SingleOrDefault();

        if (user == null)
        {
            return (false, null);
        }

        if (user.LockSecret != null)
        {
            return (false, null);
        }

        if (!passwordHasher.VerifyHashedPassword(user.Password, password))
        {
            return(false, null);
        }

        // No token is created here; a user without a stored one cannot sign in.
        if (string.IsNullOrEmpty(user.Token))
        {
            return (false, null);
        }

        // Decrypted for the client; RopcgAuthenticationHandler encrypts presented tokens again to
        // find the user.
        return (true, TripleDesCipher.Decrypt(user.Token));
    }
}
