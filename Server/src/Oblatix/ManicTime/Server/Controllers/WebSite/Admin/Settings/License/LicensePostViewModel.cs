/*
 * POST body for licenses; name and key are read only for "license".
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicensePostViewModel
{
	public string LicenseType { get; set; }
	
	public string LicenseName { get; set; }
	public string LicenseKey { get; set; }
}
