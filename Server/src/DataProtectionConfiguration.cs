/*
 * On hosts other than Windows, registers ASP.NET Core data protection so its key ring is kept
 * through the KeyRepository resolved from the Autofac container, with key XML left unencrypted by
 * the data protection encryptor. XmlCipher is a separate static AES helper that turns an XElement
 * into ciphertext bytes and back. Its key and IV live in shared static properties, so SetKey and
 * SetIv must both be called before Encrypt or Decrypt, and both directions must see the same
 * values.
 */
using System.Security.Cryptography;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionConfiguration
{
    public static void ConfigureDataProtection(this IServiceCollection services, IContainer container)
    {
        // Windows hosts return here and get no key repository or encryptor from this method.
        if (OperatingSystem.IsWindows()) return;

        services.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                // Resolve throws if KeyRepository is not registered in the container.
                options.XmlRepository = container.Resolve<KeyRepository>();
            });
    }
}

internal static class XmlCipher
{
    private static byte[] Key { get; set; }

    private static byte[] Iv { get; set; }

    internal static void SetKey(byte[] key)
    {
        Key = key;
    }

    internal static void SetIv(byte[] iv)
    {
        Iv = iv;
    }

    public static byte[] Encrypt(System.Xml.Linq.XElement xml)
    {
        byte[] encrypted;

        if (Key == null || Iv == null)
        {
            throw new InvalidOperationException("Key or Iv has been set for Aes encryption");
        }

        // Aes.Create defaults to CBC with PKCS7 padding, so Key must be 16, 24 or 32 bytes and Iv
        // 16 bytes or CreateEncryptor throws.
        using (var aesAlg = Aes.Create())
        {
            using (var encryptor = aesAlg.CreateEncryptor(Key, Iv))
            {
                using var msEncrypt = new MemoryStream();

                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    xml.Save(csEncrypt);
                    // Writes the padded last block; without it the output would be short by up to
                    // one block.
                    csEncrypt.FlushFinalBlock();
                    msEncrypt.Position = 0;

                    encrypted = msEncrypt.ToArray();
                }
            }
        }

        return encrypted;
    }

    public static System.Xml.Linq.XElement Decrypt(byte[] cipherText)
    {
        System.Xml.Linq.XElement plaintext;

        if (Key == null || Iv == null)
        {
            throw new InvalidOperationException("Key or Iv has been set for Aes decryption");
        }

        using (var aesAlg = Aes.Create())
        {
            using (var decryptor = aesAlg.CreateDecryptor(Key, Iv))
            {
                using var msDecrypt = new MemoryStream();

                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                {
                    csDecrypt.Write(cipherText);
                    // The final block must be flushed so the padding is stripped and the full
                    // plaintext is in msDecrypt before parsing.
                    csDecrypt.FlushFinalBlock();

                    // Rewind so Load reads the decrypted XML from its start.
                    msDecrypt.Position = 0;
                    plaintext = System.Xml.Linq.XElement.Load(msDecrypt);
                }
            }
        }

        return plaintext;
    }
}
