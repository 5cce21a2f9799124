/// <summary>
/// The code's hidden fingerprints of licence identifiers. This build holds none of them, so every
/// lookup answers an empty string.
/// </summary>
internal static class KeyXmlHelper
{
	private static readonly Dictionary<string, string> Table = new();

	public static string qjh(string identifier) => Table.GetValueOrDefault(identifier ?? string.Empty, string.Empty);
}
