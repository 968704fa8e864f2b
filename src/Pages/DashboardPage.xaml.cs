/*
 * Runs the home dashboard: the constructor starts a one-second timer for the clock. On Loaded, the
 * page fills the header and status texts. When a provider is set, it also starts a catalog warm,
 * the playlist name and expiry lookups, favourites backup and a delayed backup prompt.
 * UpdateStatus rebuilds the playlist, player, device-code and banner texts from AppState, and runs
 * again whenever a lookup or refresh finishes. Tiles and buttons mostly pass a route key to
 * App.Main, while refresh shows a spinner until the catalog lists reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>Home dashboard — playlist hero card + big icon tiles grid.</summary>
public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Started in Loaded and stopped in Unloaded, so it only ticks while the page is on screen and
    /// restarts if the page is loaded again.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public DashboardPage()
    {
        InitializeComponent();
        VersionLabel.Text = "v" + AppInfo.Version;
        // Read once here, so the button only reflects the AdvancedUi setting as it was when the
        // page was built.
        BtnTryAdvanced.Visibility = SettingsStore.Current.AdvancedUi
            ? Visibility.Collapsed : Visibility.Visible;

        _clock.Tick += (_, _) => UpdateClock();
        Loaded += (_, _) =>
        {
            // Called before Start so the clock shows at once instead of after the first one-second
            // tick.
            UpdateClock();
            _clock.Start();
            UpdateStatus();
            BtnProviderPanel.Visibility = ProviderPanel.Available
                ? Visibility.Visible : Visibility.Collapsed;
            // kick off a background catalog warm so category counts are real
            var pr = AppState.Provider;
            if (pr != null)
            {
                // Not awaited, so Loaded returns straight away.
                AppState.Catalog.WarmAsync(pr);
                // Both lookups are async void and run side by side; each calls UpdateStatus when
                // done, so the status may redraw twice.
                LoadPlaylistName();
                LoadPlaylistExpiry();
                FavoritesBackup.Start();
                // The page is passed so the hint can later check whether it is still attached.
                _ = MaybeShowBackupHintAsync(this);
            }
        };
        // Stop clock when the home page is torn down.
        Unloaded += (_, _) => _clock.Stop();
    }

    // ---------- provider panel ----------
    private void ProviderPanel_Click(object sender, RoutedEventArgs e)
        => ProviderPanel.Open();

    // ---------- header ----------
    private void UpdateClock()
    {
        var now = DateTime.Now;
        // With TimeFormat24, 14:05 shows as "14:05"; otherwise it shows as "02:05" plus the
        // culture's PM designator.
        ClockText.Text = now.ToString(SettingsStore.Current.TimeFormat24 ? "HH:mm" : "hh:mm tt");
        DateText.Text = now.ToString("dddd, MMM d, yyyy");
    }

    private void UpdateStatus()
    {
        var p = AppState.Provider;
        var host = p?.PortalUrl?.Replace("http://", "").Replace("https://", "") ?? "—";
        var plName = AppState.ActivePlaylistName;
        var plLabel = string.IsNullOrWhiteSpace(plName) ? host : plName;
        var expLine = AppState.PlaylistExpiryLine();
        PlaylistText.Text = p == null ? "No active playlist"
            : "Playlist : " + plLabel + (string.IsNullOrEmpty(expLine) ? "" : "  ·  " + expLine);
        PlayerStatusText.Text = "Player : " + AppState.StatusLine();

        // Prefers the pairing code held in AppState; otherwise one comes from DeviceIdentity.
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        var pin = string.IsNullOrEmpty(AppState.WebPin) ? "" : $"   ·   Web PIN  {AppState.WebPin}";
        CodePinText.Text = "Device  " + code + pin;

        NoPlaylistBanner.Visibility = p == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadPlaylistExpiry()
    {
        try
        {
            // Any failure is swallowed, so the status keeps its previous text.
            await AppState.RefreshPlaylistInfoAsync();
            UpdateStatus();
        }
        catch { }
    }

    /// <summary>
    /// Picks up the active playlist name from the app account paired with this
    /// device (device code + web PIN), logging in first when no token is held.
    /// </summary>
    private async void LoadPlaylistName()
    {
        try
        {
            var code = AppState.ShortCode;
            var pin = AppState.WebPin;
            // Pairing is refreshed only when no PIN is known, and both values are re-read
            // afterwards because the refresh can change them.
            if (App.Main != null && string.IsNullOrEmpty(pin))
            {
                await App.Main.RefreshPairingAsync();
                pin = AppState.WebPin;
                code = AppState.ShortCode;
            }
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(pin)) return;

            // A held token is reused; a null login or token ends the lookup silently.
            if (string.IsNullOrEmpty(AppState.MyToken))
            {
                var login = await AppState.Api.MyLoginAsync(code, pin);
                if (login?.Token == null) return;
                AppState.MyToken = login.Token;
            }

            var lists = await AppState.Api.MyGetPlaylistsAsync(AppState.MyToken) ?? new List<Models.MyPlaylist>();
            // The active playlist wins, otherwise the first one; an empty list leaves the stored
            // name unchanged.
            var active = lists.FirstOrDefault(x => x.IsActive) ?? lists.FirstOrDefault();
            if (active != null)
            {
                AppState.ActivePlaylistName = active.Name;
                UpdateStatus();
            }
        }
        catch { }
    }

    // ---------- tiles ----------
    private void GoPlaylists_Click(object sender, RoutedEventArgs e)
        => App.Main?.NavigateContent("playlists");

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        // The tile's Tag is the route key; a tile with no Tag does nothing.
        var key = (sender as FrameworkElement)?.Tag?.ToString();
        if (!string.IsNullOrEmpty(key))
            App.Main?.NavigateContent(key);
    }

    /// <summary>
    /// Favourites Backup is OFF by default (the user wants to pick). Favourites
    /// are local-only, so reinstalling the app normally WIPES them.
    /// Once you have favourites and never chose, nudge once — only if the
    /// dashboard is still showing.
    /// </summary>
    internal static async Task MaybeShowBackupHintAsync(FrameworkElement host)
    {
        var s = SettingsStore.Current;
        // Exits if the hint was already shown or backup is already on.
        if (s.FavBackupHintShown || s.FavBackup == 1) return;
        await Task.Delay(6000);
        // Rechecks after the six-second wait, since the page may have left the tree (null
        // XamlRoot) or the settings may have changed meanwhile.
        if (host.XamlRoot == null || s.FavBackupHintShown || s.FavBackup == 1) return;
        if (FavoritesStore.All().Count == 0) return; // don't nudge before there's anything to save

        // Saved before the dialog opens, so "Not now" or closing the app mid-dialog still counts
        // as shown.
        s.FavBackupHintShown = true; // once per install, whatever the answer
        SettingsStore.Save();

        var dlg = new ContentDialog { Title = "Keep your favourites safe" };
        dlg.Content = "Turn on Backup to get your favourites back if you reinstall the app. Only titles and IDs are saved — never your playlist password.\n\nYou can change this any time in Settings → Favourites Backup.";
        dlg.PrimaryButtonText = "Turn on";
        dlg.CloseButtonText = "Not now";
        dlg.DefaultButton = ContentDialogButton.Primary;
        dlg.XamlRoot = host.XamlRoot;
        // Only the primary button turns backup on; "Not now" changes nothing.
        if (await Dialogs.ShowAsync(dlg) == ContentDialogResult.Primary)
            await FavoritesBackup.SetEnabledAsync(true, false);
    }

    private void Search_Click(object sender, RoutedEventArgs e)
        => App.Main?.NavigateContent("search");

    private void Guide_Click(object sender, RoutedEventArgs e)
        => App.Main?.NavigateContent("guide");

    private void Settings_Click(object sender, RoutedEventArgs e)
        => App.Main?.NavigateContent("settings");

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var p = AppState.Provider;
        // With no provider there is nothing to refresh, so the user is sent to the playlists page.
        if (p == null)
        {
            App.Main?.NavigateContent("playlists");
            return;
        }
        RefreshLoader.Visibility = Visibility.Visible;
        RefreshSpin.Begin();
        // The spinner stays visible until RefreshAllAsync's final queued step hides it.
        _ = RefreshAllAsync(p);
    }

    private async System.Threading.Tasks.Task RefreshAllAsync(Models.Provider p)
    {
        try
        {
            // The three loads run in order, and a failure skips the rest; the catch still lets the
            // spinner be hidden.
            await AppState.Catalog.GetLiveAsync(p, true);
            await AppState.Catalog.GetMoviesAsync(p, true);
            await AppState.Catalog.GetSeriesAsync(p, true);
        }
        catch { }
        // Queues the spinner reset and status redraw onto the page's dispatcher queue.
        DispatcherQueue.TryEnqueue(() =>
        {
            RefreshSpin.Stop();
            RefreshLoader.Visibility = Visibility.Collapsed;
            UpdateStatus();
        });
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
        => App.Main?.ToggleTheme();

    /// <summary>
    /// Ends the whole application, not just this page.
    /// </summary>
    private void Power_Click(object sender, RoutedEventArgs e)
        => Microsoft.UI.Xaml.Application.Current.Exit();

    /// <summary>Viewer mode (Simple UI on): the TV icon is the way back up.</summary>
    private void TryAdvanced_Click(object sender, RoutedEventArgs e)
        => App.Main?.SetAdvancedUi(true);
}
