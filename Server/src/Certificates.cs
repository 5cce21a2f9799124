/*
 * Reads the global client settings, turns the stored licensing string into a token and asks the
 * license catalog to decrypt its two parts into license details. LicenseResolver re-reads settings
 * on every call, so each query reflects the current stored value.
 */
using System;

using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using static Oblatix.ManicTime.Server.GlobalAppSettingsExtensions;

internal record LicenseStatus(bool IsEnabled, DateOnly? ExpiryDate, int? SeatCount) {}
internal record LicenseToken(LicenseKind Kind, string? FirstPart, string? SecondPart) {
    /// <summary>
    /// Redeclaring the positional properties trims surrounding whitespace before Serialize or
    /// decryption sees the parts.
    /// </summary>
    public string? FirstPart { get; } = FirstPart?.Trim();
    public string? SecondPart { get; } = SecondPart?.Trim();

    public static readonly LicenseToken Empty = new (LicenseKind.Empty, null, null);
    public static LicenseToken Create(string? access, string? signature) => new(LicenseKind.Basic, access, signature);
    /// <summary>
    /// For example, parts " a " and "b" serialize as "a:b"; a Basic token missing either part gives
    /// an empty string.
    /// </summary>
    public string Serialize() => Kind switch {
        LicenseKind.Empty => string.Empty,
        LicenseKind.Basic when !string.IsNullOrEmpty(FirstPart) && !string.IsNullOrEmpty(SecondPart) => FirstPart + ':' + SecondPart,
        _ => string.Empty
    };
    /// <summary>
    /// Null or whitespace yields null, not Empty; otherwise the text splits at colons and only the
    /// first two pieces are kept.
    /// </summary>
    public static LicenseToken? Parse(string? str) {
        if (string.IsNullOrWhiteSpace(str)) return default;
        if (str == "EMPTY") return new(LicenseKind.Empty, default, default);
        var parts = str.Split(':');
        return new(LicenseKind.Basic, parts[0], parts[1]);
    }
}

internal class LicenseResolver(GlobalAppSettings globalAppSettings, LicenseCatalog licenseCatalog) {
    public LicenseInfo? Resolve() {
        var settings = GlobalAppSettingsExtensions.GetClientSettings(globalAppSettings.GetSnapshotForGlobalScope()).DeserializeGlobal();
        var licensingSettings = settings.Licensing;
        var licenseToken = LicenseToken.Parse(licensingSettings?.License);
        if (licenseToken == null) return default;
        // An explicitly empty license skips decryption entirely.
        if (licenseToken.Kind == LicenseKind.Empty) return LicenseInfo.Empty;

        var licenseStatus = licenseCatalog.DecryptLicenseIdentification(licenseToken.FirstPart, licenseToken.SecondPart);
        if (licenseStatus == null) return default;

        return new (licenseToken, licenseStatus);
    }

    public LicenseInfo? GetLicense() => Resolve();

    /// <summary>
    /// Yields 0 when no license resolves.
    /// </summary>
    public int GetLicenseUsersLimit() => Resolve()?.Users ?? 0;
}
