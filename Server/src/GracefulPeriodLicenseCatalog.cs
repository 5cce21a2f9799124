/*
 * Looks up the stored license text for a source, checks that its leading signature matches a value
 * derived from the caller's identifier, and returns its expiry and optional limit. A missing
 * license or a signature mismatch yields null instead of a status. The expiry is a day offset from
 * a fixed base date, and the status flag compares it with a grace-period end date read from the
 * global settings snapshot.
 */
using System;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class GracefulPeriodLicenseCatalog : LicenseCatalog
{
	private readonly string licenseSettingName = StringDecoder.skx(5928);

	private readonly SettingsLoader settingsLoader;

	private readonly GlobalAppSettings appSettings;

	public GracefulPeriodLicenseCatalog(SettingsLoader a, GlobalAppSettings c)
	{
		settingsLoader = a;
		appSettings = c;
	}

	public LicenseStatus? GetStatus(string identifier, string source)
	{
		// The grace end is read before the license lookup, so a settings failure is raised even
		// when no license is stored.
		var gracePeriodEnd = appSettings.GetSnapshot(null, StateMixer.sld(0) != 0).Get<DateOnly>(StringDecoder.skx(6811));
		var license = settingsLoader.qic(licenseSettingName, source);
		if (license == null)
			return null;

		var key = new LicenseKey(license.LicenseName);
		// Left-padding the derived value to the signature's fixed width lets shorter results still
		// compare equal.
		bool matches = key.Signature == KeyXmlHelper.qjh(identifier).PadLeft(StateMixer.sld(20), (char)StateMixer.sld(21));
		if (!matches)
			return null;

		// The flag is true only when the license ends strictly before the grace-period end.
		return new LicenseStatus(key.ValidUntil < gracePeriodEnd, key.ValidUntil, key.Limit);
	}

	private class LicenseKey
	{
		public string Signature { get; }

		public DateOnly ValidUntil { get; }

		public int? Limit { get; }

		public LicenseKey(string text)
		{
			Signature = text.Substring(StateMixer.sld(0), StateMixer.sld(20));
			var baseDate = new DateOnly(StateMixer.sld(22), StateMixer.sld(3), StateMixer.sld(3));
			ValidUntil = baseDate.AddDays(DecodeDays(text.Substring(StateMixer.sld(20), StateMixer.sld(20))));
			// A limit exists only when the text has exactly this length; any other length gives
			// null.
			Limit = text.Length == StateMixer.sld(23)
				? DecodeNumber(text.Substring(StateMixer.sld(24), StateMixer.sld(19)))
				: null;
		}

		private static int DecodeDays(string text)
		{
			byte[] bytes = bgp.qkn(text);
			int radix = StateMixer.sld(1);
			// The three bytes are read as base-radix digits, most significant first: for radix r,
			// bytes 1, 2, 3 give r*r + 2r + 3.
			return bytes[StateMixer.sld(0)] * radix * radix
				+ bytes[StateMixer.sld(3)] * radix
				+ bytes[StateMixer.sld(18)];
		}

		private static int DecodeNumber(string text)
		{
			byte[] bytes = bgp.qkn(text);
			int radix = StateMixer.sld(1);
			return bytes[StateMixer.sld(0)] * radix * radix * radix
				+ bytes[StateMixer.sld(3)] * radix * radix
				+ bytes[StateMixer.sld(18)] * radix
				+ bytes[StateMixer.sld(20)];
		}
	}
}
