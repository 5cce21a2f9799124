/*
 * Encrypts and decrypts strings with Triple DES, using a key and IV supplied beforehand through
 * SetKey and SetIv. Both must be set before Encrypt or Decrypt, which otherwise throw
 * InvalidOperationException. Encrypt turns UTF-8 text into Base64 ciphertext and Decrypt reverses
 * it. Each call creates its own algorithm instance and transform.
 */
#pragma warning disable

using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<Byte[]> _keyProvider;

    private static Func<Byte[]> _ivProvider;

    internal static void SetKey(Byte[] key)
    {
        // The lambda holds the array reference, so later changes to that array reach later calls.
        _keyProvider = () => key;
    }

    internal static void SetIv(Byte[] iv)
    {
        _ivProvider = () => iv;
    }

    internal static String Encrypt(String text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform transform = tripleDes.CreateEncryptor(_keyProvider(), _ivProvider()))
        {
            Byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            // TransformFinalBlock processes the whole input in one call, including padding.
            Byte[] cipherBytes = transform.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            return Convert.ToBase64String(cipherBytes);
        }
    }

    internal static String Decrypt(String text)
    {
        EnsureInitialized();
        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform transform = tripleDes.CreateDecryptor(_keyProvider(), _ivProvider()))
        {
            Byte[] cipherBytes = Convert.FromBase64String(text);
            Byte[] plainBytes = transform.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }

    private static void EnsureInitialized()
    {
        if (_keyProvider is null || _ivProvider is null) throw new InvalidOperationException(StringDecoder.skx(5095));
    }
}
