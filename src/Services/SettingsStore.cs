using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelviLio.Services;

public static class SettingsStore
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
    private static readonly string File = Path.Combine(Dir, "settings.json");

    private static AppSettings? _cur;
    private static Dictionary<string, string>? _byId;
    public static AppSettings Current => _cur ??= Load();

    private static AppSettings Load()
    {
        try
        {
            var s = System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings()
                : new AppSettings();
            // Settings without a PIN get the default family PIN, with protection switched on.
            if (string.IsNullOrEmpty(s.ParentalPin)) { s.ParentalPin = "0000"; s.ParentalEnabled = true; }
            return s;
        }
        catch { return new(); }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* a settings write failing must never take down a player launch */ }
    }

    // ==================================================================  stream format
    /// Switch the ending only. The host and token are left alone.
    public static string ResolveStreamUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        // Example: ".../1.ts" becomes ".../1.m3u8". Any other format value leaves the url
        // unchanged.
        if (Current.StreamFormat == "hls" && url.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            return url[..^3] + ".m3u8";
        if (Current.StreamFormat == "ts" && url.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return url[..^5] + ".ts";
        return url;
    }

    // ==================================================================  resume
    // Capped so the data file cannot grow without limit: the least recently saved rows are
    // the ones that go.
    private const int ResumeCap = 200;

    public static void SaveResume(string url, long ms, long lengthMs = 0)
    {
        if (!Current.VodResume || string.IsNullOrEmpty(url)) return;
        // When the url has no stream identity, only an exact url match is replaced.
        var idKey = ProviderUrl.StreamIdentity(url);
        // A resume position belongs to the title, whichever address it was opened from:
        // any older key with the same stream identity is dropped.
        var kept = Current.Resume.Where(k => k.Key != url &&
            (idKey == null || ProviderUrl.StreamIdentity(k.Key) != idKey)).ToList();
        // Positions under ten seconds store no row, so saving 0 removes the title's resume point.
        if (ms >= 10000) kept.Add(new KeyValuePair<string, long>(url, ms));
        // The new row was appended last, so trimming from the front never drops it.
        if (kept.Count > ResumeCap) kept = kept.Skip(kept.Count - ResumeCap).ToList();   // oldest go
        Current.Resume = new Dictionary<string, long>(kept);
        // Lengths follow the remaining rows: this url takes the given length, or keeps the one
        // already stored; rows without a known length store none.
        long len = lengthMs > 0 ? lengthMs : Current.ResumeLen.GetValueOrDefault(url);
        Current.ResumeLen = Current.Resume.Keys
            .Select(k => (k, len: k == url ? len : Current.ResumeLen.GetValueOrDefault(k)))
            .Where(x => x.len > 0).ToDictionary(x => x.k, x => x.len);
        // The identity map is stale once the rows change.
        _byId = null;
        Save();
    }

    // A url matches verbatim first; otherwise by its stream identity, through a map from
    // identity to stored key that is built once and dropped whenever the rows change.
    private static string? KeyFor(string url)
    {
        if (Current.Resume.ContainsKey(url)) return url;
        var id = ProviderUrl.StreamIdentity(url);
        if (id == null) return null;
        if (_byId == null)
        {
            _byId = new Dictionary<string, string>();
            foreach (var key in Current.Resume.Keys)
            {
                var other = ProviderUrl.StreamIdentity(key);
                // If two stored keys share an identity, the one enumerated last wins.
                if (other != null) _byId[other] = key;
            }
        }
        return _byId.GetValueOrDefault(id);
    }

    public static long GetResume(string url)
    {
        if (!Current.VodResume || string.IsNullOrEmpty(url)) return 0;
        var key = KeyFor(url);
        return key == null ? 0 : Current.Resume[key];
    }

    public static double Progress(string url)
    {
        if (string.IsNullOrEmpty(url) || !Current.VodResume) return 0;
        var key = KeyFor(url); if (key == null) return 0;
        long len = Current.ResumeLen.GetValueOrDefault(key);
        // Example: 16 of 32 minutes gives 0.5. A position past the length still gives 1.
        return len <= 0 ? 0 : Math.Clamp(Current.Resume[key] / (double)len, 0, 1);
    }

    // A title is finished when its remembered point is at least 90% in with no more than
    // four minutes left. Without a resume row the watched mark decides.
    public static bool Finished(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        var key = KeyFor(url);
        if (key == null) return IsWatched(url);
        long ms = Current.Resume[key], len = Current.ResumeLen.GetValueOrDefault(key);
        // Example: at 30 of 32 minutes, 30 ≥ 28.8 and 2 minutes are left, so it is finished. At 55
        // of 60, 5 minutes are left, so it is not. A row without a stored length is never
        // finished, and the watched mark is then not consulted.
        return len > 0 && ms >= len * 0.9 && len - ms <= 240_000;   // four minutes of credits or less count as done
    }

    // ---------------------------------------------------------------- watched

    /// Where a series should resume. `saved` is the episode the catalogue row points at: the
    /// resume store is keyed by episode url, so the episode that was saved last can be another
    /// one than that row. The later of the two wins, and an episode already read to the end
    /// moves on to the next one.
    public static int ContinueIndex(IReadOnlyList<string> urls, int saved)
    {
        var keys = Current.Resume.Keys.ToList();   // resume store is keyed by episode url
        // A row's place in the key list stands for how recently it was saved; -1 means no row.
        int Pos(string u) { if (string.IsNullOrEmpty(u)) return -1; var k = KeyFor(u); return k == null ? -1 : keys.IndexOf(k); }

        int pick = saved;   // the row as-is whenever there is nothing later to know
        // Later rows are searched only when the saved episode has a row; otherwise the saved
        // episode stands. saved must be within 0 to urls.Count - 1.
        if (Pos(urls[pick]) >= 0)
            for (int i = 0; i < urls.Count; i++)
                if (Pos(urls[i]) > Pos(urls[pick])) pick = i;   // the most recently saved episode wins
        // The last episode stays picked even when finished, since there is no next one to move to.
        if (Finished(urls[pick]) && pick + 1 < urls.Count) pick++;   // an end that was seen means the next one
        return pick;
    }

    /// Runs ContinueIndex over fixed cases and reports each one as OK or FAIL.
    internal static string SelfCheck()
    {
        // The real rows are swapped out for fixed data and restored in finally. Nothing here calls
        // Save, so the file is untouched.
        var saveResume = Current.Resume; var saveLen = Current.ResumeLen; var saveWatched = Current.Watched;
        // Not a title that exists.
        static string U(int n) => $"http://t.test/series/u/p/{n}.mkv";
        try
        {
            var eps = Enumerable.Range(1, 5).Select(n => U(n)).ToList();
            int Check(int saved, int[] watched, (int ep, long pos, long len)[] saves)
            {
                // Minutes become milliseconds: (3, 12, 32) stores 720000 of 1920000.
                Current.Resume = saves.ToDictionary(s => U(s.ep), s => s.pos * 60_000);   // minutes
                Current.ResumeLen = saves.ToDictionary(s => U(s.ep), s => s.len * 60_000);
                // Marks are stored by identity, as IsWatched looks them up.
                Current.Watched = watched.Select(n => ProviderUrl.StreamIdentity(U(n)) ?? "").ToList();
                // The rows were replaced, so the identity map has to be rebuilt.
                _byId = null;
                return ContinueIndex(eps, saved) + 1;   // back to the 1-based column the grids show
            }

            var none = Array.Empty<int>();
            var cases = new[] {
                ("old history on E1, E3 watched last",          Check(0, none, new[] { (1, 30L, 32L), (2, 30L, 32L), (3, 12L, 32L) }), 3),
                ("old history, last one left in credits",       Check(0, none, new[] { (1, 30L, 32L), (2, 30L, 32L), (3, 30L, 32L), (4, 30L, 32L) }), 5),
                ("credits of the finale stay on it",            Check(0, none, new[] { (1, 30L, 32L), (5, 30L, 32L) }), 5),
                ("history already on the newest",               Check(2, none, new[] { (1, 10L, 32L), (3, 12L, 32L) }), 3),
                ("just started, older one half watched",        Check(3, none, new[] { (1, 10L, 32L) }), 4),
                ("played to the end",                           Check(1, new[] { 2 }, Array.Empty<(int, long, long)>()), 3),
                ("watched before, now half way again",          Check(1, new[] { 2 }, new[] { (2, 10L, 32L) }), 2),
                // More than four minutes left is not finished.
                ("long episode, 5 minutes left",                Check(0, none, new[] { (1, 55L, 60L) }), 1),
                ("long episode, 3 minutes left",                Check(0, none, new[] { (1, 57L, 60L) }), 2),
            };
            return string.Join(Environment.NewLine, cases.Select(c =>
                $"{(c.Item2 == c.Item3 ? "OK  " : "FAIL")} {c.Item1}: E{c.Item2} (want E{c.Item3})"));
        }
        finally
        {
            Current.Resume = saveResume; Current.ResumeLen = saveLen; Current.Watched = saveWatched;
            _byId = null;
        }
    }

    /// <summary>
    /// A url without a stream identity is looked up as written.
    /// </summary>
    public static bool IsWatched(string url) => !string.IsNullOrEmpty(url) && Current.Watched.Contains(ProviderUrl.StreamIdentity(url) ?? url);

    public static void MarkWatched(string url)
    {
        // The mark is kept by stream identity, so one title opened from two addresses counts once.
        var id = ProviderUrl.StreamIdentity(url) ?? url;
        // Removing and re-adding moves the mark to the end, so the front of the list holds the
        // least recent marks.
        Current.Watched.Remove(id); Current.Watched.Add(id);
        if (Current.Watched.Count > 2000) Current.Watched.RemoveRange(0, Current.Watched.Count - 2000);   // least recent go
        // With resume off, SaveResume returns without writing, so the direct Save below is needed.
        if (Current.VodResume)
        {
            SaveResume(url, 0);   // drops the resume row
            return;              // the resume write already saves
        }
        Save();
    }
}
