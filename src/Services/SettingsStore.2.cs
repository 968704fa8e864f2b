/*
 * Loads settings from a JSON file under local app data on first use of Current, caches that one
 * instance, and writes the whole object back whenever Save runs. Stream URL rewriting and VOD
 * resume tracking both read this cached instance, so they also see edits that have not been saved
 * yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SelviLio.Services;

/// <summary>Persisted app settings (%LOCALAPPDATA%\SelviLio\settings.json).</summary>
public static class SettingsStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
    private static readonly string File = Path.Combine(Dir, "settings.json");
    private const int ResumeCap = 200;

    private static AppSettings? _cur;
    /// <summary>
    /// The first read calls Load, and every later read returns the same cached object.
    /// </summary>
    public static AppSettings Current => _cur ??= Load();

    private static AppSettings Load()
    {
        // Any read or parse failure returns plain defaults, which skips the PIN rule below.
        try
        {
            var s = System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings()
                : new AppSettings();
            // An empty PIN is set to "0000" and turns parental control on.
            if (string.IsNullOrEmpty(s.ParentalPin)) { s.ParentalPin = "0000"; s.ParentalEnabled = true; }
            return s;
        }
        catch { return new AppSettings(); }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Write errors are swallowed, so a failed save goes unreported.
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Swaps a .ts / .m3u8 extension to match the stream-format preference.</summary>
    public static string? ResolveStreamUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        // For example, under "hls", "a/1.ts" becomes "a/1.m3u8".
        if (Current.StreamFormat == "hls" && url.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            return url[..^3] + ".m3u8";
        if (Current.StreamFormat == "ts" && url.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            return url[..^5] + ".ts";
        return url;
    }

    public static void SaveResume(string url, long ms)
    {
        if (!Current.VodResume || string.IsNullOrEmpty(url)) return;
        // Positions under 10 seconds delete the entry instead of storing it.
        if (ms < 10_000) Current.Resume.Remove(url);
        else Current.Resume[url] = ms;
        // With 201 entries, Skip(1) keeps the last 200 in the dictionary's enumeration order.
        if (Current.Resume.Count > ResumeCap)
            Current.Resume = Current.Resume.Skip(Current.Resume.Count - ResumeCap)
                                            .ToDictionary(k => k.Key, v => v.Value);
        Save();
    }

    /// <summary>
    /// Returns 0 when resume is off or the URL has no stored position.
    /// </summary>
    public static long GetResume(string url)
        => Current.VodResume && Current.Resume.TryGetValue(url, out var v) ? v : 0;
}
