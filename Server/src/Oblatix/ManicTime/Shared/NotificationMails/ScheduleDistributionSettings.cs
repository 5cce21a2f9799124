/*
 * Removes one recipient from the list of scheduled-mail targets kept in the global settings. The
 * two public extension methods differ only in argument order. Each builds a target from the
 * recipient type and user key and hands it to one private routine. That routine reads the array,
 * filters it and writes it back through a committed updater.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.NotificationMails;

public enum ScheduleDistributionRecipientType
{
    User,
    UserMail
}

public record ScheduleDistributionTarget(ScheduleDistributionRecipientType RecipientType, string Key);

/// <summary>
/// Who the scheduled notification mails go to: the list under notifications.distributions in the
/// global settings.
/// </summary>
public static class ScheduleDistributionSettings
{
    private const string Key = "notifications.distributions";

    public static Task UpdateUserNotificationSettingsOfScheduleDistributionTargetAsync(this GlobalAppSettings globalAppSettings,
        ScheduleDistributionRecipientType recipientType, string userKey, CancellationToken cancellationToken) =>
        RemoveTargetAsync(globalAppSettings, new ScheduleDistributionTarget(recipientType, userKey), cancellationToken);

    public static Task RemoveDistributionToUserNotificationsOfUserAsync(this GlobalAppSettings globalAppSettings, string userKey,
        ScheduleDistributionRecipientType recipientType, CancellationToken cancellationToken) =>
        RemoveTargetAsync(globalAppSettings, new ScheduleDistributionTarget(recipientType, userKey), cancellationToken);

    private static async Task RemoveTargetAsync(GlobalAppSettings globalAppSettings, ScheduleDistributionTarget target, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var targets = updater.Get<ScheduleDistributionTarget[]>(Key) ?? [];
        // Record equality compares RecipientType and Key, so every entry equal to the target is
        // dropped. A missing list is written back as an empty array.
        updater.Set(Key, targets.Where(t => t != target).ToArray());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
