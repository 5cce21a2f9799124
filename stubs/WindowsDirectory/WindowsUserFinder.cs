// Stand-in for the Windows directory, which this machine doesn't have: the directory's users are
// read from windowsDirectory.json in the data folder, a list of {"SecurityId", "Username", "Name"}.
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Stubs.WindowsDirectory;

public class WindowsUserFinder(DataFolder dataFolder) : IWindowsUserFinder
{
    private readonly JsonFile<List<WindowsUser>> _file = new(dataFolder, "windowsDirectory.json");

    private WindowsUser[] Users => _file.Read(users => users.ToArray());

    public Task<WindowsUser[]> GetUsersAsync(CancellationToken cancellationToken) => Task.FromResult(Users);

    public WindowsUser Find(string username) => Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public WindowsUser FindBySecurityId(string securityId) => Users.FirstOrDefault(u => u.SecurityId == securityId);
}
