/*
 * Puts the licence token into the global-scope client settings at the client settings key plus
 * .licensing.license. The value is set on one updater, which is then committed and disposed.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Licensing;

internal static class LicenseType
{
	/// <summary>
	/// Trial is the same enum value as LicenseKind.Empty.
	/// </summary>
	public const LicenseKind Trial = LicenseKind.Empty;
}

/// <summary>Stores the licence token in the global client settings, the trial as EMPTY.</summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
	public async Task SetLicenseAsync(LicenseToken licenseToken, CancellationToken cancellationToken)
	{
		using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
		updater.Set(ClientSettingsJson.Key + ".licensing.license", licenseToken.Kind == LicenseKind.Empty ? "EMPTY" : licenseToken.Serialize());
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	}
}
