using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Services;

namespace SelviLio.Controls;

public sealed partial class UpdateBanner : UserControl
{
    /// <summary>
    /// Version found newer and not dismissed; null means the banner never showed, so both buttons
    /// do nothing.
    /// </summary>
    private string? _pending;

    public UpdateBanner()
    {
        InitializeComponent();
        // Checks once per load when updates are checked at all; any failure leaves the banner
        // collapsed.
        Loaded += async (_, _) => { if (SettingsStore.Current.AutoUpdateCheck) await CheckAsync(); };
    }

    private async Task CheckAsync()
    {
        try
        {
            var (latest, _) = await AppState.Api.GetLatestWindowsVersionAsync();
            if (string.IsNullOrEmpty(latest)) return;
            // Compared against the running version.
            if (!AppUpdater.IsNewer(latest, AppInfo.Version)) return;
            // Honour a prior "Not now" for this exact version.
            if (AppUpdater.DismissedVersion == latest) return;
            _pending = latest;
            SubText.Text = $"Version v{latest} is ready to install";
            Visibility  = Visibility.Visible;
        }
        catch { /* stay hidden */ }
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_pending)) return;
        await AppUpdater.RunAutoUpdateAsync(XamlRoot, _pending);
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        // Records the dismissal so a later load skips this version; a newer one still shows.
        if (!string.IsNullOrEmpty(_pending)) AppUpdater.Dismiss(_pending);
        Visibility = Visibility.Collapsed;
    }
}
