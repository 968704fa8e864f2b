using System.Text.Json.Serialization;

namespace SelviLio.Models;

public sealed class DeviceCheckRequest
{
    /// <summary>
    /// DeviceId and AppVersion stay empty unless the caller sets them, and are sent even when
    /// empty.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    /// <summary>
    /// These defaults are sent as they stand when the caller leaves them unset.
    /// </summary>
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "Windows PC";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "windows";
    [JsonPropertyName("distribution")] public string Distribution { get; set; } = "site";
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
}

public sealed class DeviceCheckResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("short_code")] public string? ShortCode { get; set; }
    [JsonPropertyName("pairing_pin")] public string? PairingPin { get; set; }
    [JsonPropertyName("manage_url")] public string? ManageUrl { get; set; }
    [JsonPropertyName("provider_panel_url")] public string? ProviderPanelUrl { get; set; }
    /// <summary>
    /// Read through FlexibleUnixSecondsConverter as Unix seconds. Stays null when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("expiry_date"), JsonConverter(typeof(Services.FlexibleUnixSecondsConverter))] public long? ExpiryDate { get; set; }
    [JsonPropertyName("hours_remaining")] public long? HoursRemaining { get; set; }
    [JsonPropertyName("trial_end")] public string? TrialEnd { get; set; }
    [JsonPropertyName("provider")] public Provider? Provider { get; set; }
}

public sealed class Provider
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    /// <summary>
    /// VodDetailPage fetches movie details only when PortalUrl is non-empty.
    /// </summary>
    [JsonPropertyName("portal_url")] public string? PortalUrl { get; set; }
    [JsonPropertyName("m3u_url")] public string? M3uUrl { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}
