/*
 * Encrypts a deployment file's database and server passwords before it is stored, and later either
 * blanks or decrypts them. A null section is skipped, and a null or empty password passes through
 * unchanged either way.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

/// <summary>The passwords of a stored JsonDeploymentFile are kept encrypted with the server's TripleDesCipher key.</summary>
public static class DeploymentFileHelper
{
    /// <summary>
    /// Changes the file in place and encrypts whatever text it finds, so a second call would
    /// encrypt the already encrypted passwords again.
    /// </summary>
    public static void ProtectPasswordsInJson(DeploymentFile.JsonDeploymentFile deploymentFile)
    {
        if (deploymentFile.Database != null)
            deploymentFile.Database.Password = Protect(deploymentFile.Database.Password);
        if (deploymentFile.Server != null)
            deploymentFile.Server.Password = Protect(deploymentFile.Server.Password);
    }

    /// <summary>Drops the passwords when removePasswords, else turns them back into plain text.</summary>
    public static void StripPasswordsFromJson(DeploymentFile.JsonDeploymentFile deploymentFile, bool removePasswords)
    {
        if (deploymentFile.Database != null)
            deploymentFile.Database.Password = removePasswords ? null : Unprotect(deploymentFile.Database.Password);
        if (deploymentFile.Server != null)
            deploymentFile.Server.Password = removePasswords ? null : Unprotect(deploymentFile.Server.Password);
    }

    /// <summary>
    /// A null or empty password is left as it is, so Unprotect later finds nothing to decrypt.
    /// </summary>
    public static string Protect(string password) => string.IsNullOrEmpty(password) ? password : TripleDesCipher.Encrypt(password);

    public static string Unprotect(string password) => string.IsNullOrEmpty(password) ? password : TripleDesCipher.Decrypt(password);
}
