/*
 * Splits text into lines whatever the newline style, and compares strings ordinally without regard
 * to case.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Listing \r\n first keeps a CRLF pair as one break.
    /// </summary>
    public static string[] SplitIntoLines(this string text, StringSplitOptions options) => text.Split(["\r\n", "\n", "\r"], options);

    public static bool EqualsIgnoringCase(this string text, string other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
}
