using System;
using System.IO;
using LibVLCSharp.Shared;

namespace SelviLio.Services;

/// <summary>
/// Records a live stream by spawning a hidden LibVLC MediaPlayer with sout to a local file. Audio + video preserved
/// via TS mux.
/// </summary>
public sealed class RecordingService
{
    private LibVLC?       _vlc;
    private MediaPlayer?  _mp;

    public bool   IsRecording { get; private set; }
    public string? CurrentFile { get; private set; }
    public string? CurrentTitle { get; private set; }
    public DateTime StartedAt { get; private set; }
    public TimeSpan Elapsed => IsRecording ? DateTime.Now - StartedAt : TimeSpan.Zero;

    public static string RecordingsDir =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SelviLio");

    public bool Start(string url, string title)
    {
        // Only one recording runs at a time; a second Start while recording, or an empty URL,
        // returns false without touching the current one.
        if (IsRecording || string.IsNullOrEmpty(url)) return false;
        try
        {
            Directory.CreateDirectory(RecordingsDir);
            var ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var safe = Sanitize(title);
            var filename = $"{safe}_{ts}.ts";
            var path = System.IO.Path.Combine(RecordingsDir, filename);

            // Each recording gets its own LibVLC instance and player, separate from any visible
            // playback, and Stop disposes both.
            _vlc = new LibVLC(new[] { "--no-video-title-show" });
            // The player keeps its own reference to the media, so it is released here.
            using var media = new Media(_vlc, new Uri(url));
            // The stream is remuxed to MPEG-TS without transcoding and written to the file at
            // path, quoted and escaped so a comma or brace in the title stays part of the name.
            var dst = path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
            media.AddOption($":sout=#standard{{access=file,mux=ts,dst=\"{dst}\"}}");
            media.AddOption(":sout-keep");
            media.AddOption($":network-caching={SettingsStore.Current.BufferMs}");
            _mp = new MediaPlayer(_vlc);
            // If playback cannot start, Stop releases the instance just created so a later Start
            // begins from a clean state.
            if (!_mp.Play(media))
            {
                Stop();
                return false;
            }
            IsRecording  = true;
            CurrentFile  = path;
            CurrentTitle = title;
            StartedAt    = DateTime.Now;
            return true;
        }
        catch { Stop(); return false; }
    }

    public void Stop()
    {
        try { _mp?.Stop(); } catch { }
        try { _mp?.Dispose(); } catch { }
        try { _vlc?.Dispose(); } catch { }
        // Clearing the fields makes repeated Stop calls harmless and lets Start run again.
        _mp = null; _vlc = null;
        IsRecording  = false;
        CurrentFile  = null;
        CurrentTitle = null;
    }

    private static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "recording";
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        s = s.Replace(' ', '_').Replace("#", "").Trim('_');
        // Names are capped at 50 characters, and an all-invalid title such as "###" falls back to
        // "recording".
        return s.Length == 0 ? "recording" : (s.Length > 50 ? s[..50] : s);
    }
}
