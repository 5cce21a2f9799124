/*
 * Keeps the teams as a list in teams.json and changes them through the file's Write callback. A
 * team's members are users or nested teams, told apart by TeamMemberType. Changing a team yields a
 * new record rather than editing the old one. Removing a user from teams keeps team-type members,
 * even when their ObjectId equals the user id.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

public enum TeamMemberType
{
    User,
    Team
}

public record TeamMember(TeamMemberType Type, int ObjectId);

public record Team(int Id, string Name, int? OwnerId, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.Type != TeamMemberType.User || m.ObjectId != userId).ToArray() };
}

/// <summary>A team that the user is a member of.</summary>
public record UserTeam(Team Team, ServerUser User)
{
    /// <summary>
    /// Returns the team unchanged when the key belongs to someone else.
    /// </summary>
    public Team Remove(string userKey) => User.UserKey == userKey ? Team.RemoveMember(User.UserId) : Team;
}

/// <summary>The owner of a team, by user id, and the team's name.</summary>
public record TeamOwner(int Id, string Name);

/// <summary>The teams and their members, kept in teams.json in the data folder.</summary>
public class TeamDatabase(DataFolder dataFolder)
{
    private readonly JsonFile<List<Team>> _file = new(dataFolder, "teams.json");

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_file.Read(t => t.ToArray()));

    public Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        _file.Write(teams =>
        {
            // Replacing by Id keeps ids unique; the saved team moves to the end of the list.
            teams.RemoveAll(t => t.Id == team.Id);
            teams.Add(team);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the first owned team is used; the result is null when the user owns none.
    /// </summary>
    public Task<TeamOwner> FirstOrDefaultOwnerAsync(int userId, CancellationToken cancellationToken) =>
        Task.FromResult(_file.Read(teams => teams.Where(t => t.OwnerId == userId).Select(t => new TeamOwner(userId, t.Name)).FirstOrDefault()));

    public Task RemoveUserFromTeamsAsync(int userId, CancellationToken cancellationToken)
    {
        _file.Write(teams =>
        {
            for (var i = 0; i < teams.Count; i++)
                teams[i] = teams[i].RemoveMember(userId);
        });
        return Task.CompletedTask;
    }
}
