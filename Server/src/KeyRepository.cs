using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Oblatix.ManicTime.Server.Database;

/// <summary>
/// The data-protection key ring, one file per key in keys/ in the data folder, encrypted with
/// XmlCipher.
/// </summary>
internal class KeyRepository(DataFolder dataFolder) : IXmlRepository
{
	private readonly string _folder = Directory.CreateDirectory(Path.Combine(dataFolder.Path, "keys")).FullName;

	public IReadOnlyCollection<XElement> GetAllElements() =>
		Directory.GetFiles(_folder, "*.key").Select(f => XmlCipher.Decrypt(File.ReadAllBytes(f))).ToArray();

	public void StoreElement(XElement element, string friendlyName) =>
		File.WriteAllBytes(Path.Combine(_folder, friendlyName + ".key"), XmlCipher.Encrypt(element));
}
