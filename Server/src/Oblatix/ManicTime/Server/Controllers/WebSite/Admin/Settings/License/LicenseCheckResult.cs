/*
 * Carries a license check outcome: an error text, or an upgrade expiry date and seat count.
 * Properties are get-only, so instances never change, and three shared static instances cover the
 * fixed outcomes.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
	public string? ErrorMessage { get; }
	public DateTime? FreeUpgradeExpirationDate { get; }
	public int? Quantity { get; }

	public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
	{
		ErrorMessage = errorMessage;
		FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
		Quantity = quantity;
	}

	/// <summary>
	/// Has no error, date or quantity; the controller returns it when the caller lacks the
	/// EditSettings permission.
	/// </summary>
	public static LicenseCheckResult Null = new LicenseCheckResult(null, default, default);
	public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", default, default);
	public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", default, default);
}
