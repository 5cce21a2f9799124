/// <summary>
/// The code's hidden store of issued licences. This build holds none, so no licence is ever found.
/// </summary>
internal class SettingsLoader
{
	private readonly Dictionary<(string, string), ManicTimeLicense> _table = new();

	public ManicTimeLicense qic(string settingName, string source) => _table.GetValueOrDefault((settingName, source ?? string.Empty));
}
