using System.Collections.Generic;
using System.Text.Json;

namespace SelviLio.Services;

/// <summary>Persistent prefs.</summary>
public sealed class AppSettings
{
    /// <summary>Open player window in fullscreen on first navigation.</summary>
    public bool DefaultFullscreen { get; set; } = false;
    /// <summary>Last channel URL watched — used for quick-resume on startup.</summary>
    public string? LastChannelUrl { get; set; }
    /// <summary>
    /// Stored together with LastChannelUrl for quick-resume.
    /// </summary>
    public string? LastChannelName { get; set; }
    /// <summary>Don't persist recently-opened entries.</summary>
    public bool IncognitoRecents { get; set; } = false;
    /// <summary>Use 24-hour clock for the dashboard clock and the last-sync time.</summary>
    public bool TimeFormat24 { get; set; }

    // ─── Player: playback ───
    public bool HwDecode { get; set; } = true;                  // hardware-accelerated decoding
    /// <summary>
    /// Expected to be one of "Fit", "Fill", "16:9" or "4:3".
    /// </summary>
    public string AspectRatio { get; set; } = "Fit";            // "Fit" | "Fill" | "16:9" | "4:3"
    /// <summary>
    /// Also passed as network-caching when a recording is started, in milliseconds.
    /// </summary>
    public int BufferMs { get; set; } = 1500;                   // network caching

    // ─── Live playback ───
    public string StreamFormat { get; set; } = "ts";            // "ts" | "hls"
    /// <summary>
    /// With LastChannelUrl, this decides whether the last channel reopens at startup.
    /// </summary>
    public bool AutoPlayLast { get; set; } = true;              // resume last channel on startup

    // ─── Volume ───
    public bool RememberVolume { get; set; } = true;
    /// <summary>
    /// Expected range 0 to 100; nothing here clamps it.
    /// </summary>
    public int  Volume { get; set; } = 100;                     // 0..100

    // ─── Movies ───
    public bool VodResume { get; set; } = true;
    /// <summary>
    /// Keyed by movie stream id, holding the resume position in milliseconds.
    /// </summary>
    public Dictionary<string, long> Resume { get; set; } = new();      // movie stream_id → ms

    // ─── Parental ───
    /// <summary>When true, the PIN gate is enforced.</summary>
    public bool ParentalEnabled { get; set; } = true;
    /// <summary>Stored parental PIN (4 digits).</summary>
    public string ParentalPin { get; set; } = "0000";

    // ─── Sorting (persisted per section) ───
    public string SortLive   { get; set; } = "added";  // "name" | "added"
    /// <summary>
    /// Each section keeps its own sort order, "name" or "added".
    /// </summary>
    public string SortMovies { get; set; } = "added";
    public string SortSeries { get; set; } = "added";

    // ─── Language ───
    /// <summary>UI language.</summary>
    public string Language { get; set; } = "en";

    // ─── Auto-Update ───
    /// <summary>Check for updates on startup.</summary>
    public bool AutoUpdateCheck { get; set; } = true;

    /// <summary>Full UI; off is the simple viewer mode.</summary>
    public bool AdvancedUi { get; set; }
    /// <summary>The device's last short code from the server, shown before the next check answers.</summary>
    public string? KnownShortCode { get; set; }
    /// <summary>Title length in ms beside each Resume row, same keys.</summary>
    public Dictionary<string, long> ResumeLen { get; set; } = new();
    /// <summary>Stream identities of titles played to the end, least recent first.</summary>
    public List<string> Watched { get; set; } = new();
    /// <summary>Minimum rating chip per section: 0 (none), 7 or 8.</summary>
    public int MinRatingMovies { get; set; }
    public int MinRatingSeries { get; set; }

    // ─── Favourites backup ───
    /// <summary>1 on, 0 off, -1 unknown (the server is asked).</summary>
    public int FavBackup { get; set; } = -1;
    public bool FavBackupHintShown { get; set; }
    /// <summary>Playlist ids whose local favourites the server has not received yet.</summary>
    public List<long> FavBackupPending { get; set; } = new();
    /// <summary>Unix seconds of the last good sync.</summary>
    public long FavBackupLastSync { get; set; }
}
