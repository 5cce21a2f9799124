/*
 * A persisted user record whose changes are made by methods that return a modified copy through
 * with-expressions, leaving the original untouched. Credentials are replaced as a group: Unlock
 * also clears LockSecret. ResetPassword clears the reset secret and date before it sets new
 * credentials. RemoveResetPassword drops only the reset fields. The JsonIgnore members are
 * computed aliases, so they are not written out.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. Password holds the hash; Token, CookieSecret, LockSecret and
/// PasswordResetSecret are kept encrypted. Changes go through the methods that return the changed
/// copy.
/// </summary>
public record ServerUser : IUserSource
{
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string Name { get; init; }
    /// <summary>
    /// NameSource and Status have public setters, so unlike the init properties they can be changed
    /// on an existing instance.
    /// </summary>
    public UserNameSource NameSource { get; set; }
    public EmployeeStatus Status { get; set; } = EmployeeStatus.Active;
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// Id mirrors UserId for code that reads Id.
    /// </summary>
    [JsonIgnore] public int Id => UserId;
    [JsonIgnore] public string DisplayName => Name;
    /// <summary>
    /// Visible depends only on Deleted, so an archived user stays visible.
    /// </summary>
    [JsonIgnore] public bool Visible => !Deleted;

    /// <summary>
    /// UserId is not set and stays 0. PasswordResetDate, MailError, Archived and Deleted keep their
    /// defaults.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name,
        string password = null, string token = null, string cookieSecret = null, string lockSecret = null,
        EmployeeStatus status = EmployeeStatus.Active, string passwordResetSecret = null) => new()
    {
        UserType = userType, UserKey = userKey, Username = username, Name = name, Password = password, Token = token,
        CookieSecret = cookieSecret, LockSecret = lockSecret, Status = status, PasswordResetSecret = passwordResetSecret
    };

    public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };
    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null };
    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };
    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };
    // No reset secret asked; a locked or invited user stays locked.
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);
    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };
    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };
    /// <summary>
    /// Archive, Delete and Deactivate only set their flag; no method here undoes them.
    /// </summary>
    public ServerUser Archive() => this with { Archived = true };
    public ServerUser Delete() => this with { Deleted = true };
    public ServerUser Deactivate() => this with { Status = EmployeeStatus.Deactivated };
    /// <summary>
    /// Null for any user that is not of the Windows type; the user key becomes the security id.
    /// </summary>
    public WindowsUser GetWindowsUser() => UserType == UserTypes.Windows ? new WindowsUser(UserKey, Username, Name) : null;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(Name));
}
