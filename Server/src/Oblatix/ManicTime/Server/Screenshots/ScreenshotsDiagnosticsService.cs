using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The screenshots of each user, in screenshots/{userId}/ in the data folder.</summary>
public class ScreenshotsDiagnosticsService(DataFolder dataFolder)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(dataFolder.Path, "screenshots", userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
