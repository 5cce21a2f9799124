/// <summary>
/// The code's hidden decoding of key text into bytes. This build holds none of it, so every text
/// decodes to no bytes.
/// </summary>
internal static class bgp
{
	private static readonly Dictionary<string, byte[]> Table = new();

	public static byte[] qkn(string text) => Table.GetValueOrDefault(text ?? string.Empty, []);
}
