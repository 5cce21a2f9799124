/// <summary>
/// The code's hidden numbers, by number. This build holds none of them, so every lookup answers
/// 0.
/// </summary>
internal static class StateMixer
{
	private static readonly Dictionary<int, int> Table = new Dictionary<int, int>();

	public static int sld(int id) => Table.GetValueOrDefault(id, 0);
}
