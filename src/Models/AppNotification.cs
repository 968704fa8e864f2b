using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;

namespace SelviLio.Models;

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
    /// 0 means unread and any other value means read. Unread and UnreadDotVis both depend on this.
    /// </summary>
    [JsonPropertyName("is_read"), JsonConverter(typeof(Services.FlexibleIntConverter))] public int IsRead { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }

    [JsonIgnore] public bool Unread => IsRead == 0;
    /// <summary>
    /// An empty or whitespace title falls back to the app name.
    /// </summary>
    [JsonIgnore] public string Sender => string.IsNullOrWhiteSpace(Title) ? "SelviLio" : Title!;
    [JsonIgnore] public Visibility UnreadDotVis => IsRead == 0 ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public string Ago
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CreatedAt)) return "";
            // A timestamp without an offset is taken as UTC. Unparseable text shows nothing.
            if (!DateTimeOffset.TryParse(CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return "";
            var ts = DateTimeOffset.UtcNow - d;
            if (ts.TotalMinutes < 1) return "just now";
            // The casts truncate, so 90 minutes shows "1h ago" and 59.9 minutes shows "59m ago".
            if (ts.TotalMinutes < 60) return $"{(int)ts.TotalMinutes}m ago";
            if (ts.TotalHours < 24) return $"{(int)ts.TotalHours}h ago";
            if (ts.TotalDays < 30) return $"{(int)ts.TotalDays}d ago";
            // At 30 days or more, shows the month and day in local time using the current culture.
            return d.LocalDateTime.ToString("MMM d");
        }
    }
}
