namespace Oblatix.ManicTime.Shared.Settings;

/// <summary>One entry of the per-user custom work time, by its key, and the user it is for.</summary>
public record CustomWorkTimeSettings(int OwnerId, string CustomWorkTimeSettingsId);
