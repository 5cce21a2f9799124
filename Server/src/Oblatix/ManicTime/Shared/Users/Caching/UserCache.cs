namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>Finds the user that an encrypted access token belongs to.</summary>
public class UserCache(IUserDatabase userDatabase)
{
    public ServerUser GetByAccessToken(string accessToken) =>
        userDatabase.GetAsync(UserDatabaseQuery.All, CancellationToken.None).Result.SingleOrDefault(u => u.Token == accessToken);
}
