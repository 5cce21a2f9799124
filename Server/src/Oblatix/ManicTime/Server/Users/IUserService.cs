using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

/// <summary>The stored user, and whether it was there before the call.</summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);
