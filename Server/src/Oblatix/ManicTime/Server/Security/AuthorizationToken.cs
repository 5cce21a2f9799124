/*
 * Maps server roles to a set of allowed operations and checks single operations against that set,
 * throwing ForbiddenException when one is missing.
 */
using Oblatix.ManicTime.Server.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    CreateSetup,
    EditTimelines,
    /// <summary>
    /// Only the Demo role grants this.
    /// </summary>
    ModifyNotAllowed
}

/// <summary>The operations the current user may run, from the server roles they are in.</summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    /// <summary>
    /// A set, so operations granted by several roles collapse into one entry.
    /// </summary>
    private readonly HashSet<Operation> _operations = [..operations];

    /// <summary>
    /// Grants nothing; every check on it fails.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new([]);

    /// <summary>
    /// Roles with no system role add nothing; the result is the union over all roles.
    /// </summary>
    public static AuthorizationToken FromRoles(IEnumerable<ServerRole> roles) =>
        new(roles.SelectMany(r => r.SystemRole switch
        {
            SystemRole.Administrators => [Operation.EditSettings, Operation.CreateSetup, Operation.EditTimelines],
            SystemRole.Demo => [Operation.EditSettings, Operation.CreateSetup, Operation.EditTimelines, Operation.ModifyNotAllowed],
            _ => Array.Empty<Operation>()
        }));

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new ForbiddenException($"Operation {operation} is not allowed.");
    }
}

public class ForbiddenException(string message) : Exception(message);
