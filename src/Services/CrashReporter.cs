using System.Net.Http.Json;

namespace SelviLio.Services;

/// <summary>
/// Best-effort crash reporting: posts a crash detail, or whatever a previous session left in
/// crash.log, to the crash endpoint.
/// </summary>
public static class CrashReporter
{
    /// <summary>The crash-report endpoint; settable so a try or a test can point it elsewhere.</summary>
    public static string Url { get; set; } = "https://crash-reports.example/api/crash-report";
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
    private static string LogPath => Path.Combine(Dir, "crash.log");
    private static string SentMarker => Path.Combine(Dir, "crash.sent");

    private static string DeviceTag()
    {
        // AppState.ShortCode is preferred when set; DeviceIdentity is only consulted as a
        // fallback.
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        return $"windows; {code}; {System.Runtime.InteropServices.RuntimeInformation.OSDescription}";
    }

    /// <summary>
    /// Synchronous, because OnUnhandledException is the one path that must finish before the
    /// process dies.
    /// </summary>
    public static void ReportSync(string detail)
    {
        try
        {
            var payload = new
            {
                appVersion = AppInfo.Version,
                device = DeviceTag(),
                os = Environment.OSVersion.Version.ToString(),
                detail = detail.Length > 64_000 ? detail[..64_000] : detail,
            };
            // Wait bounds the block to 4 seconds even if the task hangs, so a dying process is
            // never held longer than that.
            Http.PostAsJsonAsync(Url, payload).Wait(TimeSpan.FromSeconds(4));
        }
        catch { /* offline / server down */ }
    }

    /// <summary>
    /// Uploads whatever a previous (crashed) session left in crash.log. Deduped by file timestamp
    /// so one crash never POSTs twice.
    /// </summary>
    public static async Task FlushPendingAsync()
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            var stamp = File.GetLastWriteTimeUtc(LogPath).ToString("O");
            // A missing marker reads as "", which never equals an ISO 8601 "O" stamp, so a first
            // crash always uploads.
            if ((File.Exists(SentMarker) ? File.ReadAllText(SentMarker) : "") == stamp) return;

            var log = File.ReadAllText(LogPath);
            if (string.IsNullOrWhiteSpace(log)) return;
            // Keeps the newest 60,000 characters, since the end of the log is nearest the crash;
            // ReportSync instead keeps the first 64,000 of its detail.
            var tail = log.Length > 60_000 ? log[^60_000..] : log;
            var payload = new
            {
                appVersion = AppInfo.Version,
                device = DeviceTag(),
                os = Environment.OSVersion.Version.ToString(),
                detail = $"[flushed crash.log]\n{tail}",
            };
            await Http.PostAsJsonAsync(Url, payload);
            Directory.CreateDirectory(Dir);
            // The marker is written only after the POST returns, so a failed upload is retried
            // next launch; a non-success status still counts as sent.
            File.WriteAllText(SentMarker, stamp);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Declared last but still initialised before any static method runs, so both report paths can
    /// use it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
}
