/*
 * Holds process-wide app state as static members: shared service instances, the active provider,
 * series-player, pairing, catalog and account-expiry fields that any screen can read or assign.
 * Assigning Provider first turns get.php M3U links into an xtream provider, then relocks AdultLock
 * when the provider key differs from the one recorded. RefreshPlaylistInfoAsync fills the playlist
 * fields from the panel, and PlaylistExpiryLine reads them. The other line helpers turn the
 * unix-second expiry values into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SelviLio.Models;

namespace SelviLio.Services;

public static class AppState
{
    public static readonly FentelinApi Api = new();
    public static readonly CatalogService Catalog = new();
    public static readonly RecordingService Recorder = new();
    public static readonly DownloadService Downloads = new();
    private static Provider? _provider;
    private static string? _unlockKey;   // provider the parental routes are unlocked for

    public static Provider? Provider
    {
        get => _provider;
        set
        {
            // M3U get.php links get normalized to a proper Xtream provider.
            _provider = NormalizeForPlayback(value);
            if (_provider is null) return;
            var key = ProviderKey.For(_provider);
            // Relocking happens only on a change between two providers. The first assignment
            // (_unlockKey still null) never relocks, and reassigning the same provider keeps the
            // unlock. Assigning null returns early and leaves _unlockKey as it was, so a later,
            // different provider still relocks.
            if (_unlockKey is not null && key != _unlockKey) AdultLock.Relock();
            _unlockKey = key;
        }
    }

    /// <summary>get.php?...&username=U&password=P → synthesized xtream provider.
    /// Any non-get.php M3U is returned unchanged.</summary>
    public static Provider? NormalizeForPlayback(Provider? p)
    {
        if (p is null) return null;
        if (!string.Equals(p.Type, "m3u", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(p.M3uUrl)) return p;
        // Any exception while parsing falls back to returning the provider unchanged.
        try
        {
            // The URL is trimmed first so pasted links with surrounding spaces still match. A
            // relative or unparseable URL stays an M3U provider.
            if (!Uri.TryCreate(p.M3uUrl.Trim(), UriKind.Absolute, out var u)) return p;
            if (!u.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase)) return p;
            string? user = null, pass = null;
            // The query is parsed by hand and each name and value is unescaped. Pairs with no '='
            // or an empty name (i <= 0) are skipped. A repeated username or password keeps its
            // last value.
            foreach (var kv in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var i = kv.IndexOf('=');
                if (i <= 0) continue;
                var k = Uri.UnescapeDataString(kv[..i]);
                var v = Uri.UnescapeDataString(kv[(i + 1)..]);
                if (k == "username") user = v;
                else if (k == "password") pass = v;
            }
            // Both credentials are required. PortalUrl keeps only the scheme and authority (host
            // and port), dropping the path and query. The original M3uUrl is carried over to the
            // new provider.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return p;
            return new Provider
            {
                Type = "xtream",
                PortalUrl = $"{u.Scheme}://{u.Authority}",
                Username = user,
                Password = pass,
                M3uUrl = p.M3uUrl,
            };
        }
        catch { return p; }
    }

    // Series episode-player state
    public static List<Episode>? CurrentEpisodes { get; set; }
    public static int CurrentEpisodeIndex { get; set; }
    public static string? CurrentSeriesName { get; set; }
    public static string? CurrentSeriesId { get; set; }
    public static string? CurrentSeriesCover { get; set; }
    // Remote-pairing state
    private static string? _shortCode;
    /// <summary>
    /// The getter seeds lazily from the saved KnownShortCode whenever _shortCode is null.
    /// </summary>
    public static string? ShortCode
    {
        // Seed from the last known code synchronously. Setting it persists the last-known code.
        get => _shortCode ??= SettingsStore.Current.KnownShortCode;
        set
        {
            _shortCode = value;
            // A null or blank value clears only the in-memory code and leaves the saved one, so
            // the next read re-seeds from settings.
            if (string.IsNullOrWhiteSpace(value)) return;
            // Saving is skipped when the value is unchanged. Save exceptions are swallowed, so the
            // in-memory code is updated either way.
            if (SettingsStore.Current.KnownShortCode == value) return;
            SettingsStore.Current.KnownShortCode = value;
            try { SettingsStore.Save(); } catch { }
        }
    }
    public static string? WebPin { get; set; }
    public static string? ManageUrl { get; set; }
    public static string? ProviderPanelUrl { get; set; }
    public static string? AccountStatus { get; set; }
    public static long? ExpiryDate { get; set; }
    public static long? HoursRemaining { get; set; }
    // Catalog state
    public static string? ActivePlaylistName { get; set; }
    public static string? OpenCategoryId { get; set; }

    /// <summary>Index of the category the page was opened for, consuming the
    /// request so a later revisit starts at the first category again;
    /// -1 = start at the first category.</summary>
    public static int TakeOpenCategory(List<XtreamCategory> cats)
    {
        var id = OpenCategoryId;
        OpenCategoryId = null;
        // An id that is not in the list also yields FindIndex's -1. For example, an id found at
        // position 2 returns 2, and a second call then returns -1 because the request was cleared.
        return id is null ? -1 : cats.FindIndex(c => c.CategoryId == id);
    }

    // Current playlist account status (panel user_info)
    public static long? PlaylistExpiry { get; set; }
    public static string? PlaylistStatus { get; set; }
    public static bool PlaylistIsTrial { get; set; }
    public static string? PlaylistMaxCons { get; set; }
    public static string? PlaylistActiveCons { get; set; }
    /// <summary>Re-fetch the current playlist's account status from the panel and
    /// store it. Clears when the provider has no portal/panel (e.g. an M3U).</summary>
    public static async System.Threading.Tasks.Task RefreshPlaylistInfoAsync()
    {
        var p = Provider;
        if (p is null || string.IsNullOrEmpty(p.PortalUrl))
        {
            PlaylistExpiry = null; PlaylistStatus = null; PlaylistIsTrial = false; PlaylistMaxCons = null; PlaylistActiveCons = null;
            return;
        }
        var u = await Api.GetUserInfoAsync(p);
        // A null reply keeps the previous values instead of clearing them.
        if (u is null) return;
        // IsTrial arrives as a string, and only the exact value "1" counts as a trial.
        PlaylistExpiry = u.ExpUnix; PlaylistStatus = u.Status; PlaylistIsTrial = u.IsTrial == "1";
        PlaylistMaxCons = u.MaxConnections; PlaylistActiveCons = u.ActiveCons;
    }
    /// <summary>Playlist-chip expiry line: "Expires <date> · <relative>", "Unknown"
    /// when the panel gave none, or empty without a portal.</summary>
    public static string PlaylistExpiryLine()
    {
        // Zero and negative timestamps are treated the same as a missing expiry.
        if (PlaylistExpiry is null or <= 0)
            return string.IsNullOrEmpty(Provider?.PortalUrl) ? "" : "Unknown";
        var d = DateTimeOffset.FromUnixTimeSeconds(PlaylistExpiry.Value).LocalDateTime;
        return $"Expires {d:MMM d, yyyy} · {ExpirySpan(PlaylistExpiry.Value)}";
    }
    /// <summary>Relative expiry phrase: "Expired", "N days left", or "Xh Ym left".</summary>
    public static string ExpirySpan(long expUnixSec)
    {
        // The unix seconds are converted to local time and compared with now. For example, 2 days
        // 5 hours away gives "2 days left", exactly 24 hours gives "1 day left", and 3h 20m away
        // gives "3h 20m left".
        var d = DateTimeOffset.FromUnixTimeSeconds(expUnixSec).LocalDateTime - DateTime.Now;
        if (d.TotalSeconds <= 0) return "Expired";
        if (d.TotalHours >= 24)
        {
            var days = (long)Math.Floor(d.TotalDays);
            return $"{days} day{(days == 1 ? "" : "s")} left";
        }
        return $"{(int)d.TotalHours}h {d.Minutes}m left";
    }
    /// <summary>Effective expiry: the expiry date wins, else now + the
    /// hours-remaining hint.</summary>
    internal static DateTime? EffectiveExpiry()
    {
        // ExpiryDate counts only when positive. The HoursRemaining fallback is measured from the
        // moment of the call, so the result moves forward on each call.
        if (ExpiryDate is > 0)
            return DateTimeOffset.FromUnixTimeSeconds(ExpiryDate.Value).LocalDateTime;
        if (HoursRemaining is > 0)
            return DateTime.Now.AddHours(HoursRemaining.Value);
        return null;
    }
    public static string RemainingSpan()
    {
        // HoursRemaining is preferred. Only when it is missing or not positive are the hours
        // derived from ExpiryDate, floored to whole hours. Below 48 hours the text shows hours;
        // otherwise it shows whole days by integer division, so 47 gives "47 hours left" and 50
        // gives "2 days left".
        long hrs = HoursRemaining ?? 0;
        if (hrs <= 0 && ExpiryDate is > 0)
            hrs = (long)Math.Floor((DateTimeOffset.FromUnixTimeSeconds(ExpiryDate.Value) - DateTimeOffset.UtcNow).TotalHours);
        if (hrs <= 0) return "";
        return hrs < 48 ? $"{hrs} hours left" : $"{hrs / 24} days left";
    }
    /// <summary>"Expires Jan 5, 2026 · 12 days left".</summary>
    public static string ExpiryLine()
    {
        // Null parts are dropped before joining. With neither part the result is an empty string,
        // and with one part there is no separator.
        var expires = EffectiveExpiry() is { } e ? $"Expires {e:MMM d, yyyy}" : null;
        var span = RemainingSpan();
        return string.Join(" · ", new[] { expires, string.IsNullOrEmpty(span) ? null : span }.Where(x => x != null));
    }
    /// <summary>Account-block status detail: account status + remaining + expiry.</summary>
    public static string StatusLine()
    {
        // Only the first character is upper-cased and the rest is kept as is. Parts are ordered
        // status, remaining span, then date, which is the reverse of ExpiryLine's date-then-span
        // order.
        string accountStatus = string.IsNullOrEmpty(AccountStatus) ? "Connected" :
            char.ToUpper(AccountStatus[0]) + AccountStatus[1..];
        var span = RemainingSpan();
        var expires = EffectiveExpiry() is { } e ? $"Expires {e:MMM d, yyyy}" : null;
        return string.Join(" · ", new[] { accountStatus, string.IsNullOrEmpty(span) ? null : span, expires }
            .Where(x => x != null));
    }
    public static string? MyToken { get; set; }
}
