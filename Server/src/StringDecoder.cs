/// <summary>
/// The code's hidden strings, by number. This build holds none of them, so every lookup answers
/// string.Empty.
/// </summary>
internal static class StringDecoder
{
	private static readonly Dictionary<int, string> Table = new Dictionary<int, string>();

	public static string skx(int id) => Table.GetValueOrDefault(id, string.Empty);
}
