using Oblatix.ManicTime.Shared.NotificationMails;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Membership;

public class UserCredentialsManager
{
    /// <summary>How notifications reach a user of this type: the server's own users by mail.</summary>
    public ScheduleDistributionRecipientType GetAuthorize(string userType) =>
        userType == UserTypes.ManicTime ? ScheduleDistributionRecipientType.UserMail : ScheduleDistributionRecipientType.User;
}
