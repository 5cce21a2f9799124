/*
 * Adds a single-user overload that wraps the user in a one-element array, calls the batch
 * GetAllowedOperationsAsync, and returns the operation set of the only result entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var result = await userService.GetAllowedOperationsAsync(new [] { user }, currentUserId, cancellationToken).ConfigureAwait(false);

            // Single throws unless the batch result holds exactly one entry.
            return result.Single().Value;
        }
    }
}
