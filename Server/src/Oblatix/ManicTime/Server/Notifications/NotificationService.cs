using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>A notification waiting to be sent: to a user (UserId) or to a mail address.</summary>
public record Notification(int? UserId, string Kind, string Recipient, string Text);

/// <summary>The queue of notifications, kept in notifications.json in the data folder.</summary>
public class NotificationService(DataFolder dataFolder)
{
    private readonly JsonFile<List<Notification>> _file = new(dataFolder, "notifications.json");

    private Task EnqueueAsync(Notification notification)
    {
        _file.Write(n => n.Add(notification));
        return Task.CompletedTask;
    }

    public Task EnqueueMailUserRemovedAsync(string mailTo, string username, CancellationToken cancellationToken) =>
        EnqueueAsync(new Notification(null, "MailUserRemoved", mailTo, $"User {username} was removed."));

    public Task EnqueueCantUpdateUserNameNotificationAsync(ServerUser user, string errorMessage, CancellationToken cancellationToken) =>
        EnqueueAsync(new Notification(user.UserId, "CantUpdateUserName", user.Username, errorMessage));

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        _file.Write(n => n.RemoveAll(x => x.UserId == userId));
        return Task.CompletedTask;
    }
}
