namespace Oblatix.ManicTime.Server.Web;

public static class FileServer
{
    /// <summary>The server's web content folder (wwwroot); the start sets it.</summary>
    public static string ContentFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");
}
