namespace Oblatix.ManicTime.Server.ServerRoles.SystemRoles;

public enum SystemRole
{
    Administrators,

    /// <summary>Sees what administrators see, and changes nothing (ModifyNotAllowed).</summary>
    Demo
}
