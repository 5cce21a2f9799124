namespace Oblatix.ManicTime.Server.ServerRoles.SystemRoles;

public enum SystemRole
{
    Administrators
}
