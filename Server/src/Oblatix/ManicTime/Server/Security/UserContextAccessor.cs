/*
 * Resolves the current user context. A scope opened with Create wins; otherwise the request's
 * NameIdentifier claim is looked up as a user key and turned into a context with role-based rights
 * and the user's settings scopes. Scopes flow with the async call through AsyncLocal, and
 * disposing one restores the context it replaced, so nested scopes must be disposed in reverse
 * order.
 */
using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Who the code runs for: the user, their rights and their settings scopes.</summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] Scopes);

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}

public class UserContextFactory(ServerRoleDatabase serverRoleDatabase)
{
    public Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken) =>
        Task.FromResult(new UserContext(user, AuthorizationToken.FromRoles(serverRoleDatabase.GetForUser(user.UserId)), SettingsScopesFactory.Create(user.UserId)));
}

/// <summary>
/// The current context is the one a scope opened, else the signed-in user of the request.
/// </summary>
public class UserContextAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase, UserContextFactory userContextFactory)
    : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
{
    /// <summary>
    /// Static, so a scope set through one instance is seen by all instances in the same async flow.
    /// </summary>
    private static readonly AsyncLocal<UserContext> Scoped = new();

    public UserContext Current => Scoped.Value ?? RequestContext();

    public ServerUser User => Current?.User;

    /// <summary>
    /// Without a context, NotSet grants no operation.
    /// </summary>
    public AuthorizationToken Token => Current?.Token ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Scoped.Value;
        Scoped.Value = userContext;
        // Dispose restores the saved value rather than clearing it, which lets scopes nest.
        return new Scope(() => Scoped.Value = previous);
    }

    private UserContext RequestContext()
    {
        var httpContext = httpContextAccessor.HttpContext;
        var userKey = httpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // No request or no signed-in user means no context.
        if (userKey == null)
            return null;
        var user = userDatabase.GetAsync(UserDatabaseQuery.All with { UserKey = userKey }, CancellationToken.None).Result.SingleOrDefault();
        return user == null ? null : userContextFactory.CreateAsync(user, CancellationToken.None).Result;
    }

    private class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
