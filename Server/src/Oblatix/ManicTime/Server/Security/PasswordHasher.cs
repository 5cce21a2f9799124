/*
 * Hashes and checks passwords with ASP.NET Core Identity's hasher, and makes random hex tokens.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Salted password hashes (ASP.NET Core Identity's PBKDF2 format).</summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    /// <summary>
    /// No user object is passed to the hasher.
    /// </summary>
    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    /// <summary>
    /// SuccessRehashNeeded also counts as a match.
    /// </summary>
    public bool VerifyHashedPassword(string hashedPassword, string password) =>
        _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
