/// <summary>
/// Looks licences up; both questions the server asks come down to GetStatus, which answers null
/// for a licence it doesn't know.
/// </summary>
internal interface LicenseCatalog
{
	LicenseStatus? GetStatus(string identifier, string source);

	LicenseStatus? CheckLicense(string? licenseName, string? licenseKey) => GetStatus(licenseName, licenseKey);

	LicenseStatus? DecryptLicenseIdentification(string? firstPart, string? secondPart) => GetStatus(firstPart, secondPart);
}
