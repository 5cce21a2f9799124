/*
 * Keeps role membership in a JSON list, adding users to the role of a system role and removing
 * them from every role.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.ServerRoles;
using Oblatix.ManicTime.Server.ServerRoles.SystemRoles;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>The server roles and their members, kept in serverRoles.json in the data folder.</summary>
public class ServerRoleDatabase(DataFolder dataFolder)
{
    private readonly JsonFile<List<ServerRole>> _file = new(dataFolder, "serverRoles.json");

    /// <summary>
    /// Empty array when the user is in no role.
    /// </summary>
    public ServerRole[] GetForUser(int userId) => _file.Read(roles => roles.Where(r => r.UserIds.Contains(userId)).ToArray());

    public Task AddUserToSystemRoleAsync(SystemRole systemRole, int userId, CancellationToken cancellationToken)
    {
        // Appending and then Distinct keeps each user id once, so adding a user twice leaves one
        // entry.
        _file.Write(roles =>
        {
            var index = roles.FindIndex(r => r.SystemRole == systemRole);
            // With no role for that system role yet, one is created, named after the enum value,
            // with an id one past the current count.
            if (index < 0)
                roles.Add(new ServerRole(roles.Count + 1, systemRole.ToString(), systemRole, [userId]));
            else
                roles[index] = roles[index] with { UserIds = [..roles[index].UserIds.Append(userId).Distinct()] };
        });
        return Task.CompletedTask;
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        _file.Write(roles =>
        {
            // Roles stay in the list even when emptied.
            for (var i = 0; i < roles.Count; i++)
                roles[i] = roles[i] with { UserIds = roles[i].UserIds.Where(id => id != userId).ToArray() };
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same as removing the user from every role.
    /// </summary>
    public Task DeleteForUserAsync(int userId, CancellationToken cancellationToken) => RemoveUserFromAllServerRolesAsync(userId, cancellationToken);
}
