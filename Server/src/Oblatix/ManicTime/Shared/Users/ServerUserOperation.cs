/*
 * Names six operations on a server user, and joins a user type and key as "type:key".
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserOperation
{
    ChangeEmail,
    ResetPassword,
    Lock,
    Delete,
    Deactivate,
    Unarchive
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
