/*
 * A server role: its id, name, optional system role and member user ids.
 */
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;

namespace Oblatix.ManicTime.Server.ServerRoles;

public record ServerRole(int Id, string Name, SystemRole? SystemRole, int[] UserIds);
