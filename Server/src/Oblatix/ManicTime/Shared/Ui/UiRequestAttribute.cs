namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Who may send a request record to POST /ui-api/requests/{name}. Every value needs a signed-in user.
/// </summary>
public enum UiRequestAccess
{
    Authorized,
    User,
    Author,
    Private,
    /// <summary>A non-administrator may ask only about their own user id.</summary>
    AdministratorsOrSelfExceptNobody
}

/// <summary>Marks a request record that the web UI may send by its type name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
