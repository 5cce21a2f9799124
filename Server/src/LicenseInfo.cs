internal enum LicenseKind
{
	Empty,
	Basic
}

/// <summary>A stored licence token and what the catalog says of it. Empty is the trial.</summary>
internal record LicenseInfo(LicenseToken LicenseKeyData, LicenseStatus LicenseResponseData)
{
	public static readonly LicenseInfo Empty = new(LicenseToken.Empty, new LicenseStatus(false, null, null));

	public int? Users => LicenseResponseData.SeatCount;
}
