/*
 * Holds a license key, a seat quantity and a license name as a System.ComponentModel.License,
 * fixed at construction; Dispose releases nothing.
 */
using System.ComponentModel;

internal class ManicTimeLicense : License
{
	private string _licenseKey;
	private int _quantity;
	private string _licenseName;

	public ManicTimeLicense(string licenseKey, int quantity, string licenseName)
	{
		_licenseKey = licenseKey;
		_quantity = quantity;
		_licenseName = licenseName;
	}

	public override string LicenseKey => _licenseKey;
	public string LicenseName => _licenseName;
	public int Quantity => _quantity;

	public override void Dispose()
	{
	}
}
