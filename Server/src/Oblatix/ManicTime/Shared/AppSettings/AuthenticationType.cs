/*
 * String constants naming the authentication types the server compares against.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public static class AuthenticationType
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
}
