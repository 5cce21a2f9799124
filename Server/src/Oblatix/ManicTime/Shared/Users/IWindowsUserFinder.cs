namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The users of the Windows directory.</summary>
public interface IWindowsUserFinder
{
    Task<WindowsUser[]> GetUsersAsync(CancellationToken cancellationToken);
    WindowsUser Find(string username);
    WindowsUser FindBySecurityId(string securityId);
}

/// <summary>A directory user: the security id is its key.</summary>
public record WindowsUser(string SecurityId, string Username, string Name) : IUserSource
{
    public string UserType => UserTypes.Windows;
    public string UserKey => SecurityId;

    /// <summary>One directory account, whatever name it is stored under.</summary>
    public virtual bool Equals(WindowsUser other) => other?.SecurityId == SecurityId;

    public override int GetHashCode() => SecurityId?.GetHashCode() ?? 0;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(Name));
}
