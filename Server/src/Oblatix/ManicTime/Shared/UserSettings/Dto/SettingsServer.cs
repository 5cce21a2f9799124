using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The server the tracker publishes its timelines to; Username and Password only when it signs in as a given Windows user.</summary>
public record SettingsServer
{
    public string Url { get; set; }
    public SettingsServerTimelineDto[] Timelines { get; set; }
    public bool PublishScreenshots { get; set; }
    public int? SyncInterval { get; set; }
    public ApprovedTagType? ApproveTagsType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }

    public bool ShouldSerializeSyncInterval() => SyncInterval.HasValue;

    public bool ShouldSerializeApproveTagsType() => ApproveTagsType.HasValue;

    /// <summary>The setup form's option ("all" or "approved") as the tag type.</summary>
    public static ApprovedTagType ApprovedTagTypeMapper(string option) =>
        Enum.TryParse<ApprovedTagType>(option, true, out var type) && Enum.IsDefined(type)
            ? type
            : throw new OperationValidationException($"Unknown option for tags from the server: {option}");
}

/// <summary>Which tags from the server the tracker loads: all of them, or only the approved ones, the only ones its user may then use.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ApprovedTagType
{
    All,
    Approved
}

/// <summary>A timeline the tracker publishes; Home "server" keeps it on the server, null on the computer.</summary>
public class SettingsServerTimelineDto
{
    public string Home { get; set; }
    public string SchemaName { get; set; }
}
