namespace SelviLio.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;

// Safe remote-image loader. WinUI's BitmapImage THROWS synchronously for
// a relative URI instead of firing ImageFailed, so only absolute http(s)
// URIs are handed to it.
internal static class SafeImage
{
    /// <summary>
    /// Returns null for blank, relative or non-http(s) input, so callers can bind the result
    /// directly without a try.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.ImageSource? From(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Trimmed first so stray whitespace around a feed URL does not reject it.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        try
        {
            return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri);
        }
        catch { return null; }
    }
}

/// <summary>Xtream Codes player_api authenticate response — only the bits
/// we need to decide whether the underlying IPTV account is still good.
/// `user_info.status` is "Active" / "Disabled" / "Expired", `user_info.exp_date`
/// is a Unix timestamp as a string (or null for unlimited accounts).</summary>
public sealed class XtreamAuth
{
    [JsonPropertyName("user_info")] public XtreamUserInfo? UserInfo { get; set; }
}

public sealed class XtreamUserInfo
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("auth")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))]
    public string? Auth { get; set; }

    /// <summary>True when the underlying IPTV provider rejects these
    /// credentials — bad username/password (`auth = 0`), an explicit
    /// "Expired" / "Disabled" / "Banned" status, or a Unix-second
    /// expiry already in the past.</summary>
    [JsonIgnore] public bool IsProviderDead
    {
        get
        {
            // Auth is compared as text because the converter turns a numeric 0 into "0".
            if (Auth == "0") return true;
            if (Status != null && (Status.Equals("Expired", StringComparison.OrdinalIgnoreCase)
                || Status.Equals("Disabled", StringComparison.OrdinalIgnoreCase)
                || Status.Equals("Banned", StringComparison.OrdinalIgnoreCase))) return true;
            var exp = ExpUnix;
            // A missing, zero or negative expiry counts as unlimited and never marks the account
            // dead.
            if (exp is > 0 && exp.Value < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return true;
            return false;
        }
    }
    [JsonPropertyName("exp_date")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))]
    public string? ExpDate { get; set; }
    // Flexible converters throughout — Xtream providers send these as
    // numbers OR strings.
    [JsonPropertyName("is_trial")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))]
    public string? IsTrial { get; set; }
    [JsonPropertyName("active_cons")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))]
    public string? ActiveCons { get; set; }
    [JsonPropertyName("max_connections")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))]
    public string? MaxConnections { get; set; }

    /// <summary>
    /// Null for unparsable, zero or negative values; callers treat null as no expiry.
    /// </summary>
    [JsonIgnore] public long? ExpUnix
    {
        get => long.TryParse(ExpDate, out var v) && v > 0 ? v : null;
    }
}
