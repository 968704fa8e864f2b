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

public sealed class DeviceCheckRequest
{
    [JsonPropertyName("device_id")]   public string DeviceId { get; set; } = "";
    /// <summary>
    /// Defaults are sent when the caller leaves these unset.
    /// </summary>
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "Windows PC";
    [JsonPropertyName("platform")]    public string Platform { get; set; } = "windows";
}

/// <summary>status: active | not_found | blocked | pending | trial | expired,
/// plus the login code and the fields shown when trialing
/// (hours_remaining) or expired (manage_url + expiry_date).</summary>
public sealed class DeviceCheckResponse
{
    [JsonPropertyName("success")]       public bool Success { get; set; }
    [JsonPropertyName("status")]        public string? Status { get; set; }
    [JsonPropertyName("short_code")]    public string? ShortCode { get; set; }
    [JsonPropertyName("pairing_pin")]   public string? PairingPin { get; set; }
    [JsonPropertyName("manage_url")]    public string? ManageUrl { get; set; }
    /// <summary>
    /// Converter accepts the expiry in more than one JSON form and yields Unix seconds.
    /// </summary>
    [JsonPropertyName("expiry_date")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleUnixSecondsConverter))]
    public long? ExpiryDate { get; set; }
    /// <summary>
    /// Only meaningful while status is trial.
    /// </summary>
    [JsonPropertyName("hours_remaining")] public long? HoursRemaining { get; set; }
    [JsonPropertyName("trial_end")]     public string? TrialEnd { get; set; }
    [JsonPropertyName("provider")]      public Provider? Provider { get; set; }
}

public sealed class PlaylistsResponse
{
    /// <summary>
    /// JSON names here are camelCase, unlike the snake_case of the other responses.
    /// </summary>
    [JsonPropertyName("slotsUsed")] public int SlotsUsed { get; set; }
    [JsonPropertyName("slotsMax")] public int SlotsMax { get; set; }
    [JsonPropertyName("playlists")] public List<PlaylistSlot> Playlists { get; set; } = new();
}

public sealed class AppNotificationsResponse
{
    [JsonPropertyName("unread")] public int Unread { get; set; }
    [JsonPropertyName("notifications")] public List<AppNotification> Notifications { get; set; } = new();
}

public sealed class AppNotification
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    /// <summary>
    /// The server may send is_read as a number, string or bool; anything equal to 0 counts as
    /// unread.
    /// </summary>
    [JsonPropertyName("is_read")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleIntConverter))]
    public int IsRead { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }

    /// <summary>
    /// Unread and UnreadDotVis must stay in agreement; both test IsRead == 0.
    /// </summary>
    [JsonIgnore] public bool Unread => IsRead == 0;
    // Keep the admin-supplied sender label exactly as sent.
    [JsonIgnore] public string Sender => string.IsNullOrWhiteSpace(Title) ? "SelviLio" : Title!;

    [JsonIgnore] public Visibility UnreadDotVis => IsRead == 0 ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore] public string Ago
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CreatedAt)) return "";
            // Timestamps without an offset are read as UTC, otherwise a local-time parse would
            // shift the age by the time-zone offset.
            if (!DateTimeOffset.TryParse(CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var dt)) return "";
            var d = DateTimeOffset.UtcNow - dt;
            // A timestamp in the future gives a negative span and also shows "just now".
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m ago";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours}h ago";
            // Example: 90 minutes gives "1h ago", 50 hours "2d ago"; 30 days or more switches to a
            // local "MMM d" date.
            if (d.TotalDays < 30) return $"{(int)d.TotalDays}d ago";
            return dt.LocalDateTime.ToString("MMM d");
        }
    }
}

public sealed class MyDevice
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("expiry_date")]
    [JsonConverter(typeof(SelviLio.Services.FlexibleUnixSecondsConverter))]
    public long? ExpiryDate { get; set; }
    [JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
}

public sealed class MyPlaylistsResponse
{
    [JsonPropertyName("playlists")] public List<MyPlaylist> Playlists { get; set; } = new();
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
