using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
    /// <summary>The SHA-256 hash of the text's UTF-8 bytes, as Base64.</summary>
    public static string GetHashAsBase64String(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
