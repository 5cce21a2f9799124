/*
 * Describes where a user can come from, including the server's own sign-in. Each source gives a
 * type, key and user name, and answers details with a display name. ManicTimeUser holds its
 * credentials as constructor values and answers details without any lookup. The enums, constants
 * and not-found exception here are shared by the user code.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Where a user comes from: its type and key name it in the user store.</summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Name);

public static class UserTypes
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
}

public enum UserNameSource { User, WindowsUser }

/// <summary>
/// No member is zero, so the default value is undefined; ServerUser starts at Active.
/// </summary>
public enum EmployeeStatus { Active = 1, Deactivated = 2 }

/// <summary>A user of the server's own sign-in, keyed by the lower-case user name.</summary>
public class ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
    string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null) : IUserSource
{
    public string UserType => UserTypes.ManicTime;
    /// <summary>
    /// ToLower uses the current culture; a null user name gives a null key.
    /// </summary>
    public string UserKey => Username?.ToLower();
    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string Password { get; } = password;
    public string Token { get; } = token;
    public string CookieSecret { get; } = cookieSecret;
    public string LockSecret { get; } = lockSecret;
    public string PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// True when the user name parses as a mail address.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

public class UserNotFoundException() : NotFoundException("User not found.");
