/// <summary>
/// Holds seven publicly writable static strings, each starting empty and shared across the whole
/// process.
/// </summary>
internal static class StringParts
{
	public static string Part1 = string.Empty;

	public static string Part2 = string.Empty;

	public static string Part3 = string.Empty;

	public static string Part4 = string.Empty;

	public static string Part5 = string.Empty;

	public static string Part6 = string.Empty;

	public static string Part7 = string.Empty;
}
