using Microsoft.AspNetCore.DataProtection;

namespace ManicTime.Server.Plugins.Harvest.Settings;

/// <summary>Protects the secrets the Harvest settings hold, and unprotects them to use them.</summary>
public interface ISecretProtector
{
    string Protect(string plainText);

    string Unprotect(string protectedText);
}

/// <summary>ISecretProtector over ASP.NET Core data protection, whose key ring the server keeps.</summary>
public class DataProtectionSecretProtector(IDataProtectionProvider dataProtectionProvider) : ISecretProtector
{
    private readonly IDataProtector _protector = dataProtectionProvider.CreateProtector("ManicTime.Server.Plugins.Harvest");

    public string Protect(string plainText) => _protector.Protect(plainText);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}
