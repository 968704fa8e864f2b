/*
 * Checks whether a remote release version is newer than the local one and, on request, updates the
 * app in place. A progress dialog is opened, the installer is streamed into the temp folder,
 * launched with silent-install arguments, and the process then exits. UI changes during the
 * download are posted through the dispatcher queue captured at the start, so RunAutoUpdateAsync
 * has to be called on a thread that has one. Any failure hides the progress dialog and shows an
 * error dialog instead.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Services;

/// <summary>
/// Compares app release versions and, on a one-click install,
/// downloads the installer silently, runs it, then exits so the update
/// replaces the running build.
/// </summary>
public static class AppUpdater
{
    /// <summary>
    /// Holds the version the user dismissed. It is set only through Dismiss and lives in a static
    /// property, so it lasts only as long as the process.
    /// </summary>
    public static string? DismissedVersion { get; private set; }
    public static void Dismiss(string version) => DismissedVersion = version;

    /// <summary>Numeric compare of dotted versions; only strictly newer counts.</summary>
    public static bool IsNewer(string remote, string local)
    {
        // Missing trailing parts count as zero, so "1.2" equals "1.2.0". Parts are compared as
        // numbers, so remote "1.10" against local "1.9" returns true at the second part (10 > 9).
        var r = Parse(remote); var l = Parse(local);
        for (int i = 0; i < Math.Max(r.Length, l.Length); i++)
        {
            int a = i < r.Length ? r[i] : 0, b = i < l.Length ? l[i] : 0;
            if (a != b) return a > b;
        }
        // All parts are equal, so the versions are the same and the remote one is not newer.
        return false;
    }
    /// <summary>
    /// Strips a leading v or V and keeps only the leading digits of each dot part. For example,
    /// "v2.5rc" gives [2, 5], and a part with no leading digit such as "rc1" gives 0.
    /// </summary>
    internal static int[] Parse(string s) => s.TrimStart('v', 'V')
        .Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();

    /// <summary>Downloads the installer for <paramref name="latest"/>, runs it
    /// hidden, and exits the app. Shows progress in a dialog on
    /// <paramref name="root"/>.</summary>
    public static async Task RunAutoUpdateAsync(XamlRoot root, string latest)
    {
        // Captured before any await so that progress updates can later be marshalled back to this
        // UI thread.
        var dq = DispatcherQueue.GetForCurrentThread();

        // Starts indeterminate and only switches to a percentage once a known content length
        // allows one.
        var bar = new ProgressBar { Width = 260, Minimum = 0, Maximum = 100, Value = 0, IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Center };
        var status = new TextBlock { Text = $"Downloading v{latest}…", HorizontalAlignment = HorizontalAlignment.Center };
        var spinner = new ProgressRing { IsActive = true, Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        var dlg = new ContentDialog
        {
            Title = "Updating SelviLio",
            Content = new StackPanel { Spacing = 14, Children = { spinner, bar, status } },
            XamlRoot = root
        };
        // Not awaited, because ShowAsync completes only when the dialog closes. The download
        // proceeds while the dialog stays open.
        _ = dlg.ShowAsync();

        try
        {
            var url = $"https://updates.example/download/SelviLio-Setup-{Uri.EscapeDataString(latest)}.exe";
            // Both paths are fully resolved so that a version containing separators or ".." cannot
            // place the file outside the temp folder. For example, "..\x" resolves to the temp
            // folder's parent, the directory check fails, and the exception lands in the error
            // dialog below.
            var tempDir = Path.GetFullPath(Path.GetTempPath());
            var dest = Path.GetFullPath(Path.Combine(tempDir, $"SelviLio-Setup-{latest}.exe"));
            if (!string.Equals(Path.GetDirectoryName(dest), Path.TrimEndingDirectorySeparator(tempDir), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Invalid release version \"{latest}\".");

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in chunks rather than buffered whole, which is what makes progress reporting
            // possible.
            using var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // -1 when the server sends no Content-Length. In that case no percentages are shown.
            var total = resp.Content.Headers.ContentLength ?? -1L;
            await using (var net = await resp.Content.ReadAsStreamAsync())
            await using (var fs = File.Create(dest))
            {
                // lastPct limits UI posts to one per whole-percent change instead of one per 80 KB
                // chunk.
                var buf = new byte[81920]; long read = 0; int lastPct = -1;
                int n;
                while ((n = await net.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    read += n;
                    if (total > 0)
                    {
                        // For example, 5,242,880 bytes read of 20,971,520 gives 25.
                        var pct = (int)(read * 100 / total);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            // Copied into locals so the queued closure shows the values from this
                            // moment, not the values after later reads.
                            var mb = read / 1048576.0;
                            var totalMb = total / 1048576.0;
                            dq.TryEnqueue(() =>
                            {
                                bar.IsIndeterminate = false;
                                bar.Value = pct;
                                status.Text = $"Downloading v{latest}…  {pct}%  ({mb:0.0} / {totalMb:0.0} MB)";
                            });
                        }
                    }
                }
                // With an unknown length the bar never got a percentage, so the status text jumps
                // straight to installing.
                if (total <= 0) dq.TryEnqueue(() => { status.Text = $"Installing v{latest}…"; });
            }

            dq.TryEnqueue(() =>
            {
                bar.IsIndeterminate = false;
                bar.Value = 100;
                status.Text = "Starting installer…";
            });
            // Both streams were disposed when the block above ended, so the installer file is
            // closed before it is executed.
            Process.Start(new ProcessStartInfo
            {
                FileName = dest,
                Arguments = "/VERYSILENT /CLOSEAPPLICATIONS /NORESTART /SP-",
                UseShellExecute = true
            });
            // Gives the queued "Starting installer…" update a chance to render before the process
            // ends.
            await Task.Delay(800);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Hides the progress dialog first, because WinUI allows only one ContentDialog to be
            // open at a time.
            dlg.Hide();
            var err = new ContentDialog
            {
                Title = "Update failed",
                Content = "Couldn't download the update automatically. You can update from https://updates.example/download instead.\n\n" + ex.Message,
                CloseButtonText = "OK", XamlRoot = root
            };
            await err.ShowAsync();
        }
    }
}
