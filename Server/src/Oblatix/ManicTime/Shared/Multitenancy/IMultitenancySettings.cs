using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>Multitenancy is on when the global setting multitenancy.enabled says so.</summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshotForGlobalScope().Get<bool>("multitenancy.enabled");
}
