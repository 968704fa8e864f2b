using System;
using System.IO;
using System.Threading;
using LibVLCSharp.Shared;

namespace SelviLio.Services;

/// <summary>
/// Generates per-recording JPEG thumbnails using a one-shot LibVLC MJPEG sout — grab ONE frame at ~2 seconds in,
/// then stop. Doesn't rely on libvlc's video-output "snapshot" entry point.
/// Thumbnails cached alongside the .ts file as .jpg.
/// </summary>
public static class RecordingThumbs
{
    public static string JpgPath(string videoPath) => Path.ChangeExtension(videoPath, ".jpg");
    private static string MetaPath(string videoPath) => videoPath + ".meta";  // duration in ms

    /// <summary>Cached duration in ms (0 if unknown).</summary>
    public static long ReadDurationMs(string videoPath)
    {
        try
        {
            var p = MetaPath(videoPath);
            // The meta file holds a single integer in milliseconds; missing, unreadable or
            // malformed content reads as 0.
            if (File.Exists(p) && long.TryParse(File.ReadAllText(p).Trim(), out var ms)) return ms;
        }
        catch { }
        return 0;
    }

    public static string DurationLabel(long ms)
    {
        if (ms <= 0) return "";
        var ts = TimeSpan.FromMilliseconds(ms);
        // For example, 3725000 ms gives "1:02:05", and 125000 ms gives "2:05".
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}";
    }

    /// <summary>Generate a thumbnail synchronously. Returns true on success.</summary>
    public static bool Generate(string videoPath)
    {
        var outPath = JpgPath(videoPath);
        // An existing non-empty thumbnail is reused, so repeated calls for one recording do no
        // work.
        if (File.Exists(outPath) && new FileInfo(outPath).Length > 0) return true;

        LibVLC? vlc = null; MediaPlayer? mp = null; string? tmp = null;
        try
        {
            if (!File.Exists(videoPath)) return false;
            // A unique temp folder per call keeps concurrent generations apart; the finally block
            // deletes it.
            tmp = Path.Combine(Path.GetTempPath(), "fentelin_thumb_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var mjpegPath = Path.Combine(tmp, "out.mjpeg");

            vlc = new LibVLC(new[] { "--no-audio", "--no-osd", "--no-video-title-show", "--quiet" });
            using var media = new Media(vlc, new Uri(videoPath));

            // Parse media first to learn its duration (if available)
            long durationMs = 0;
            // Parsing may time out or throw; duration then stays 0 and is retried from the player
            // below.
            try { media.Parse(MediaParseOptions.ParseLocal, 4000).Wait(4500); } catch { }
            if (media.Duration > 0) durationMs = media.Duration;
            media.AddOption(":no-audio");
            // Starting at the 2-second mark skips the opening frames.
            media.AddOption(":start-time=2");       // skip the first 2 seconds — often black/intro
            // Video is transcoded to half-size MJPEG at 1 fps with no audio, so the output file
            // stays small and fills quickly.
            media.AddOption($":sout=#transcode{{vcodec=MJPG,vb=2500,scale=0.5,fps=1,acodec=none}}:standard{{access=file,mux=mpjpeg,dst={mjpegPath}}}");
            media.AddOption(":sout-keep");

            mp = new MediaPlayer(vlc);
            if (!mp.Play(media)) return false;

            // Poll the MJPEG output up to 9 seconds for the first valid JPEG (start+SOI...EOI).
            byte[]? firstJpeg = null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 200 ms for at most 9 seconds, about 45 reads, before giving up.
            while (sw.ElapsedMilliseconds < 9000)
            {
                Thread.Sleep(200);
                // Read duration once it becomes known (sometimes mp.Length is only known after playback start)
                if (durationMs == 0 && mp.Length > 0) durationMs = mp.Length;

                firstJpeg = TryReadFirstJpeg(mjpegPath);
                if (firstJpeg != null) break;
            }
            try { mp.Stop(); } catch { }
            if (durationMs > 0)
            {
                // The duration is stored even when no frame was captured, so the length label can
                // still show.
                try { File.WriteAllText(MetaPath(videoPath), durationMs.ToString()); } catch { }
            }
            if (firstJpeg == null) return false;

            File.WriteAllBytes(outPath, firstJpeg);
            return new FileInfo(outPath).Length > 0;
        }
        catch { return false; }
        finally
        {
            try { mp?.Dispose(); } catch { }
            try { vlc?.Dispose(); } catch { }
            try { if (tmp != null && Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>Scan an MJPEG-over-raw-sout file for the first complete JPEG (SOI FFD8 ... EOI FFD9).</summary>
    private static byte[]? TryReadFirstJpeg(string mjpegPath)
    {
        try
        {
            if (!File.Exists(mjpegPath)) return null;
            byte[] data;
            // ReadWrite sharing lets the file be read while LibVLC is still writing to it.
            using (var fs = new FileStream(mjpegPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Files under 1024 bytes are treated as not yet holding a full frame.
                if (fs.Length < 1024) return null;
                // Read the entire file; MJPEG files are tiny (low fps + low bitrate).
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
            }
            // Find first SOI
            int start = -1;
            // Scans for the JPEG start marker FF D8.
            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD8) { start = i; break; }
            }
            if (start < 0) return null;
            // Find next EOI after start+2
            for (int i = start + 2; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD9)
                {
                    var len = i + 2 - start;
                    // A frame under 512 bytes yields null for this poll instead of scanning
                    // further, so the next poll rereads the file.
                    if (len < 512) return null;
                    var jpeg = new byte[len];
                    Array.Copy(data, start, jpeg, 0, len);
                    return jpeg;
                }
            }
            return null;
        }
        catch { return null; }
    }
}
