// Stand-in for the Windows directory, which this machine doesn't have: the directory's users are
// read from windowsDirectory.json in the data folder, a list of {"SecurityId", "Username", "Name"}.
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Stubs.WindowsDirectory;

public class WindowsUserFinder(DataFolder dataFolder) : IWindowsUserFinder
{
    private WindowsUser[] Users
    {
        get
        {
            var path = Path.Combine(dataFolder.Path, "windowsDirectory.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<WindowsUser[]>(File.ReadAllText(path)) : [];
        }
    }

    public Task<WindowsUser[]> GetUsersAsync(CancellationToken cancellationToken) => Task.FromResult(Users);

    public WindowsUser Find(string username) => Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public WindowsUser FindBySecurityId(string securityId) => Users.FirstOrDefault(u => u.SecurityId == securityId);
}
