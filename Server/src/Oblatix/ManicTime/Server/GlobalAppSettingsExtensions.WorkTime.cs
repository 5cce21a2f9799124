/*
 * Reads the global work-time settings and gets and sets the custom work-time list through an
 * updater.
 */
using Oblatix.ManicTime.Server.Core.Database;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static partial class GlobalAppSettingsExtensions
{
    /// <summary>The work-time settings (key "workTime"); defaults when none are stored.</summary>
    public static WorkTimeSettings GetWorkTime(this GlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<WorkTimeSettings>("workTime") ?? new WorkTimeSettings();

    /// <summary>
    /// Gives a new empty list when none is stored, so a caller can add to it and pass it to
    /// SetWorkTimeCustomWorkTime.
    /// </summary>
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) =>
        updater.Set("workTime.customWorkTime", customWorkTime);
}
