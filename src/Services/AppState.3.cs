using System.Linq;
using System.Threading.Tasks;
using SelviLio.Models;

namespace SelviLio.Services;

public static class AppState
{
    static Provider? _provider;
    public static Provider? Provider
    {
        get => _provider;
        // Every assignment goes through NormalizeForPlayback, so readers may get a new Xtream
        // Provider rather than the instance that was stored.
        set => _provider = NormalizeForPlayback(value);
    }

    /// <summary>
    /// M3U-only logins may carry Xtream-style
    /// /get.php?username=&amp;password= download URLs. When the URL proves that the string is
    /// the account (/get.php path, username+password present), promote it
    /// to a proper Xtream provider so VOD/SERIES browse/play work, which they never could
    /// against an M3U-only session. Anything less specific
    /// (a path that isn't /get.php, a URL without credentials) is left exactly as it was.
    /// </summary>
    public static Provider? NormalizeForPlayback(Provider? p)
    {
        if (p == null) return null;
        if (!string.Equals(p.Type, "m3u", System.StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(p.M3uUrl)) return p;
        // Any exception while parsing or unescaping falls back to the unchanged provider, so a
        // malformed URL never blocks sign-in.
        try
        {
            if (!System.Uri.TryCreate(p.M3uUrl.Trim(), System.UriKind.Absolute, out var uri)) return p;
            if (!uri.AbsolutePath.EndsWith("/get.php", System.StringComparison.OrdinalIgnoreCase)) return p;

            string? username = null, password = null;
            foreach (var pair in uri.Query.TrimStart('?').Split('&', System.StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // This skips fragments with no '=' or an empty key, such as "=x" or "flag".
                if (eq <= 0) continue;
                var key = System.Uri.UnescapeDataString(pair[..eq]);
                var val = System.Uri.UnescapeDataString(pair[(eq + 1)..]);
                // Key matching is case-sensitive, and when a key repeats the last value wins.
                if (key == "username") username = val;
                else if (key == "password") password = val;
            }
            // Both credentials must be non-empty, because half a login cannot be promoted.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) return p;

            return new Provider
            {
                Type = "xtream",
                PortalUrl = uri.Scheme + "://" + uri.Authority,
                Username = username,
                Password = password,
                M3uUrl = p.M3uUrl,
            };
        }
        catch { return p; }
    }

    // Episode navigation within the playing series.
    public static System.Collections.Generic.List<Episode>? CurrentEpisodes { get; set; }
    public static int CurrentEpisodeIndex { get; set; }
    public static string? CurrentSeriesName { get; set; }

    // Portal-login session (new backend).
    public static string? ShortCode { get; set; }
    public static string? WebPin { get; set; }
    public static string? ManageUrl { get; set; }
    public static string? AccountStatus { get; set; }
    public static long? ExpiryDate { get; set; }     // exp_date unix secs (display)
    public static long? HoursRemaining { get; set; }
    // The Connections → "Playlist information" card, fed from the active provider's
    // player_api.php user_info.
    public static string? ActivePlaylistName { get; set; }
    public static long? PlaylistExpiry { get; set; } // exp_date unix secs
    public static string? PlaylistStatus { get; set; }
    public static bool PlaylistIsTrial { get; set; }
    public static string? PlaylistMaxCons { get; set; }
    public static string? PlaylistActiveCons { get; set; }

    /// <summary>
    /// Pulls a live snapshot from the active provider's own user_info — expiry,
    /// status, trial flag, connection counts — so the Connections → "Playlist information"
    /// card shows the playlist the viewer is actually on, not the portal account.
    /// Assigns only when a value comes back; a failed call leaves the last-known
    /// values in place rather than blanking the card.
    /// </summary>
    public static async Task RefreshPlaylistInfoAsync()
    {
        var provider = Provider;
        if (provider is null || System.String.IsNullOrEmpty(provider.PortalUrl))
        {
            // These five fields are cleared; ActivePlaylistName keeps its previous value.
            PlaylistExpiry = null;
            PlaylistStatus = null;
            PlaylistIsTrial = false;
            PlaylistMaxCons = null;
            PlaylistActiveCons = null;
            return;
        }
        var info = await Api.GetUserInfoAsync(provider);
        // A null result leaves every previous value untouched.
        if (info is null) return;
        PlaylistExpiry = info.ExpUnix;
        PlaylistStatus = info.Status;
        // The trial flag is true only for the exact string "1".
        PlaylistIsTrial = info.IsTrial == "1";
        PlaylistMaxCons = info.MaxConnections;
        PlaylistActiveCons = info.ActiveCons;
    }

    public static string PlaylistExpiryLine()
    {
        // No snapshot AND no provider: never connected — return empty and let the
        // caller hide/blank the value rather than show a dangling separator.
        if (PlaylistExpiry is not { } exp || exp <= 0)
            return !System.String.IsNullOrEmpty(Provider?.PortalUrl) ? "Unknown" : "";

        // The date is shown in the local time zone, while the span is computed fresh on each call.
        var d = System.DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime;
        return $"Expires {d:MMM d, yyyy} · {ExpirySpan(exp)}";
    }

    /// <summary>A live human span against the current instant — "5 days left" / "12h 3m left" /
    /// "Expired" — computed fresh on every call, so a value read again a minute later reflects
    /// the real remaining time instead of whatever was captured at sign-in.</summary>
    public static string ExpirySpan(long expUnixSec)
    {
        // Both sides are local time, so the difference matches a UTC difference apart from DST
        // transitions.
        var span = System.DateTimeOffset.FromUnixTimeSeconds(expUnixSec).LocalDateTime - System.DateTime.Now;
        if (span.TotalSeconds <= 0) return "Expired";
        if (span.TotalHours >= 24)
        {
            // TotalDays is floored, so 47h30m shows "1 day left". Anything under 24h falls through
            // to the hours-and-minutes form, for example "23h 59m left".
            var days = (long)System.Math.Floor(span.TotalDays);
            return days == 1 ? "1 day left" : $"{days} days left";
        }
        return $"{(int)span.TotalHours}h {span.Minutes}m left";
    }

    /// <summary>When the account ends, derived from whichever field the session
    /// actually carried (<see cref="ExpiryDate"/> first, otherwise
    /// <see cref="HoursRemaining"/> counted from now). Taken at the current instant
    /// every time it is read.</summary>
    static System.DateTime? EffectiveExpiry()
    {
        // A non-positive exp_date is treated as absent, so the code falls through to
        // HoursRemaining.
        if (ExpiryDate is { } exp && exp > 0)
            return System.DateTimeOffset.FromUnixTimeSeconds(exp).LocalDateTime;
        if (HoursRemaining is { } hours && hours > 0)
            return System.DateTime.Now.AddHours(hours);
        return null;
    }

    public static string RemainingSpan()
    {
        var hours = HoursRemaining ?? 0;
        // This method prefers HoursRemaining and falls back to ExpiryDate, which is the opposite
        // of EffectiveExpiry. When both are set, the date and the span can come from different
        // fields.
        if (hours <= 0 && ExpiryDate is { } exp && exp > 0)
            hours = (long)System.Math.Floor((System.DateTimeOffset.FromUnixTimeSeconds(exp) - System.DateTimeOffset.UtcNow).TotalHours);
        if (hours <= 0) return "";
        // Integer division rounds down, so 47 gives "47 hours left" and 50 gives "2 days left".
        return hours < 48 ? $"{hours} hours left" : $"{hours / 24} days left";
    }

    public static string ExpiryLine()
    {
        var date = EffectiveExpiry() is { } exp ? $"Expires {exp:MMM d, yyyy}" : null;
        var span = RemainingSpan();
        // Null parts are dropped so no separator is left dangling, and the result is empty when
        // neither a date nor a span exists.
        return string.Join(" · ", new[] { date, string.IsNullOrEmpty(span) ? null : span }.Where(x => x != null));
    }

    public static string StatusLine()
    {
        // Only the first character is upper-cased, so "active" becomes "Active". An empty or null
        // status shows "Connected".
        var status = !string.IsNullOrEmpty(AccountStatus) ? char.ToUpper(AccountStatus![0]) + AccountStatus[1..] : "Connected";
        var span = RemainingSpan();
        var date = EffectiveExpiry() is { } exp ? $"Expires {exp:MMM d, yyyy}" : null;
        return string.Join(" · ", new[] { status, string.IsNullOrEmpty(span) ? null : span, date }.Where(x => x != null));
    }

    /// <summary>A viewer's own sessionToken — kept apart from ShortCode/WebPin.</summary>
    public static string? MyToken { get; set; }

    public static readonly FentelinApi Api = new();
    public static readonly CatalogService Catalog = new();
    public static readonly RecordingService Recorder = new();
}
