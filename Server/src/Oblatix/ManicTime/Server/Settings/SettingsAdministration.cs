/*
 * Lists and deletes per-user custom work-time entries through an updater for the global settings
 * scope.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Settings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>The per-user custom work time of the global work-time settings, entry by entry.</summary>
public class SettingsAdministration(GlobalAppSettings globalAppSettings)
{
    public async Task<CustomWorkTimeSettings[]> GetAllCustomWorkTimeSettingsAsync(CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        // Read only: the updater is disposed without committing.
        return updater.GetWorkTimeCustomWorkTime().Select(x => new CustomWorkTimeSettings(x.UserId, x.Key)).ToArray();
    }

    public async Task DeleteCustomWorkTimeSettingsAsync(string customWorkTimeSettingsId, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var customWorkTime = updater.GetWorkTimeCustomWorkTime();
        // Removes every entry with that key; an unknown key removes nothing, and the list is still
        // committed.
        customWorkTime.RemoveAll(x => x.Key == customWorkTimeSettingsId);
        // Set comes before CommitAsync, because the commit writes the updater's current tree.
        updater.SetWorkTimeCustomWorkTime(customWorkTime);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
