/*
 * Compares dotted version strings and runs an in-app self-update. After a confirmation when
 * downloads are active, it streams the installer for the given version into the temp folder while
 * a progress dialog is updated on the UI thread. It then launches the installer silently and exits
 * the process. Any failure closes the progress dialog and shows an error dialog. DismissedVersion
 * lives only in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Services;

public static class AppUpdater
{
    /// <summary>The version the user dismissed for this launch
    /// (not remembered across launches).</summary>
    public static string? DismissedVersion { get; private set; }

    public static void Dismiss(string version) => DismissedVersion = version;

    /// <summary>
    /// Components are compared in order, and the shorter list is padded with zeros. So "1.2" equals
    /// "1.2.0", "1.10" is newer than "1.9", and equal versions return false. ParseVersion drops a
    /// leading v and keeps only each part's leading digits, so "4.0.23-beta" becomes 4, 0, 23, and
    /// a non-numeric part becomes 0.
    /// </summary>
    public static bool IsNewer(string remote, string local)
    {
        var a = ParseVersion(remote);
        var b = ParseVersion(local);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    // Confirm if downloads are running (updating closes the app and pauses them),
    // then download the installer in-app and start it.
    public static async Task RunAutoUpdateAsync(XamlRoot root, string latest)
    {
        if (AppState.Downloads.ActiveCount > 0)
        {
            var confirm = new ContentDialog
            {
                Title = "Downloads are running",
                Content = "Updating closes SelviLio, so your downloads will pause and continue after the update. Update now?",
                PrimaryButtonText = "Update now",
                CloseButtonText = "Later",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root
            };
            if (await Dialogs.ShowAsync(confirm) != ContentDialogResult.Primary) return;
        }

        // The queue is captured on the calling UI thread so the read loop, which may resume on
        // other threads after its awaits, can post progress back to it.
        var dq = DispatcherQueue.GetForCurrentThread();
        var spinner = new ProgressRing { IsActive = true, Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        var status = new TextBlock { Text = "Downloading v" + latest + "…", HorizontalAlignment = HorizontalAlignment.Center };
        var bar = new ProgressBar { Width = 260, Minimum = 0, Maximum = 100, Value = 0, IsIndeterminate = true,
            HorizontalAlignment = HorizontalAlignment.Center };
        var progress = new ContentDialog
        {
            Title = "Updating SelviLio",
            Content = new StackPanel { Spacing = 14, Children = { spinner, bar, status } },
            XamlRoot = root
        };
        // The dialog task is not awaited here, so the dialog stays open while the download runs.
        // It is awaited only in the failure path, after Hide.
        var progressShown = Dialogs.ShowAsync(progress);
        try
        {
            var url = "https://downloads.example/download/SelviLio-Setup-" + latest + ".exe";
            var tmp = Path.Combine(Path.GetTempPath(), "SelviLio-Setup-" + latest + ".exe");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // When ContentLength is absent, -1 keeps the bar indeterminate and skips the
                // percentage updates.
                long total = resp.Content.Headers.ContentLength ?? -1;
                using var src = await resp.Content.ReadAsStreamAsync();
                using var fs = File.Create(tmp);
                var buffer = new byte[81920];
                long readSoFar = 0;
                int lastPct = -1;
                int n;
                while ((n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n));
                    readSoFar += n;
                    if (total > 0)
                    {
                        // A UI update is posted only when the whole percentage changes, so there
                        // are at most about 101 posts however many chunks arrive. For example, 30
                        // MB read of 60 MB gives 50.
                        int pct = (int)(readSoFar * 100 / total);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            double mb = readSoFar / 1048576.0, totalMb = total / 1048576.0;
                            dq.TryEnqueue(() =>
                            {
                                bar.IsIndeterminate = false;
                                bar.Value = pct;
                                status.Text = $"Downloading v{latest}…  {pct}%  ({mb:0.0} / {totalMb:0.0} MB)";
                            });
                        }
                    }
                }
                // With an unknown length, the status switches straight to installing once the
                // stream ends.
                if (total <= 0) dq.TryEnqueue(() => status.Text = "Installing v" + latest + "…");
            }
            dq.TryEnqueue(() => { bar.IsIndeterminate = false; bar.Value = 100; status.Text = "Starting installer…"; });
            // Run the downloaded installer silently; it closes the running app and replaces it.
            Process.Start(new ProcessStartInfo
            {
                FileName = tmp,
                Arguments = "/VERYSILENT /CLOSEAPPLICATIONS /NORESTART /SP-",
                UseShellExecute = true
            });
            // The short delay gives the installer time to start. Download state is saved before
            // Exit so paused downloads can continue after the update.
            await Task.Delay(800);
            AppState.Downloads.SaveNow();
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Hiding the dialog and awaiting its original show task lets the progress dialog close
            // fully before the failure dialog opens, since WinUI allows only one ContentDialog
            // open at a time.
            progress.Hide();
            await progressShown;
            var fail = new ContentDialog
            {
                Title = "Update failed",
                Content = "Couldn't download the update automatically. You can update from https://downloads.example/download instead.\n\n" + ex.Message,
                CloseButtonText = "OK",
                XamlRoot = root
            };
            await Dialogs.ShowAsync(fail);
        }
    }

    // Versions like "4.0.23" or "v1.2.3" → comparable int lists.
    internal static int[] ParseVersion(string s) =>
        s.TrimStart('v', 'V').Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}
