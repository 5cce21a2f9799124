using System.Security.Cryptography;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Database;

/// <summary>
/// The keys of TripleDesCipher and XmlCipher: made once at random and kept in cipherKeys.json in
/// the data folder.
/// </summary>
internal record CipherKeys(byte[] TripleDesKey, byte[] TripleDesIv, byte[] XmlKey, byte[] XmlIv)
{
	public static void Set(DataFolder dataFolder)
	{
		var path = Path.Combine(dataFolder.Path, "cipherKeys.json");
		if (!File.Exists(path))
			File.WriteAllText(path, JsonConvert.SerializeObject(new CipherKeys(RandomNumberGenerator.GetBytes(24),
				RandomNumberGenerator.GetBytes(8), RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(16))));
		var keys = JsonConvert.DeserializeObject<CipherKeys>(File.ReadAllText(path));
		TripleDesCipher.SetKey(keys.TripleDesKey);
		TripleDesCipher.SetIv(keys.TripleDesIv);
		XmlCipher.SetKey(keys.XmlKey);
		XmlCipher.SetIv(keys.XmlIv);
	}
}
