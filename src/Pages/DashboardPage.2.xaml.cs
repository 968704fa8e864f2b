/*
 * Runs the app's home dashboard: a live clock, status lines for the active playlist, device code
 * and web PIN, a notification bell, and an update banner. When the page loads it starts a
 * one-second clock timer and a sixty-second notification poll. If a provider is set, it also warms
 * the catalog and fetches the playlist name and expiry, then checks for a newer Windows build.
 * Unloading stops both timers. The _notifs collection feeds the bell list, the empty-state text
 * and the mark-read logic. Tile and button handlers hand navigation to App.Main by content key.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Drives UpdateClock; started in Loaded and stopped in Unloaded, so no ticks run while the
    /// page is off screen.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Refetches notifications every minute after the first fetch in Loaded.
    /// </summary>
    private readonly DispatcherTimer _notifTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Bound to BellList; its Count decides whether the empty text shows and whether opening the
    /// flyout marks anything read.
    /// </summary>
    private readonly ObservableCollection<AppNotification> _notifs = new();
    /// <summary>
    /// Set only when CheckForUpdateAsync finds a newer, undismissed version; read by the Update now
    /// and Dismiss buttons.
    /// </summary>
    private string? _pendingUpdateVersion;

    public DashboardPage()
    {
        InitializeComponent();
        VersionLabel.Text = "v" + AppInfo.Version;
        // bell dropdown - bind the list + react to flyout opening.
BellList.ItemsSource = _notifs;
        BellFlyout.Opened += async (_, _) => await OnBellOpenedAsync();
        _clock.Tick += (_, _) => UpdateClock();
        _notifTimer.Tick += async (_, _) => await LoadNotificationsAsync();
        Loaded += (_, _) =>
        {
            UpdateClock();
            _clock.Start();
            UpdateStatus();
            var p = AppState.Provider;
            if (p != null)
            {
                // Not awaited, so the page appears without waiting for the catalog to warm.
                _ = AppState.Catalog.WarmAsync(p);
                // Both loaders call UpdateStatus when they finish, so the status line first shows
                // the portal host and later the real name and expiry.
                LoadPlaylistName();
                LoadPlaylistExpiry();
            }
            // The first fetch starts here, and the timer started next brings the following one a
            // minute later.
            _ = CheckForUpdateAsync();
            _ = LoadNotificationsAsync();
            _notifTimer.Start();
        };
        Unloaded += (_, _) => { _clock.Stop(); _notifTimer.Stop(); };
    }

    private async Task LoadNotificationsAsync()
    {
        var res = await AppState.Api.GetNotificationsAsync();
        // A null result leaves the current list and badge as they were.
        if (res == null) return;
        // Queued on the page's dispatcher so the bound collection and controls change on the UI
        // thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Replaces the list wholesale each time, so items gone on the server vanish here too.
            _notifs.Clear();
            foreach (var n in res.Notifications) _notifs.Add(n);
            BellEmpty.Visibility = _notifs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The badge uses the server's unread count, not the number of items listed.
            UpdateBellBadge(res.Unread);
        });
    }

    private void UpdateBellBadge(int unread)
    {
        if (unread > 0)
        {
            // Caps the text: 5 unread shows "5", 150 shows "99+".
            BellBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
            BellBadge.Visibility = Visibility.Visible;
        }
        else BellBadge.Visibility = Visibility.Collapsed;
    }

    // mark everything read the moment the dropdown opens - like YouTube/Twitter
    private async Task OnBellOpenedAsync()
    {
        // An empty list means nothing to mark, so no API call is made.
        if (_notifs.Count == 0) return;
        // The badge clears before the call so the UI reacts at once; the list itself is not
        // reloaded until the next poll.
        UpdateBellBadge(0);
        await AppState.Api.MarkNotificationsReadAsync(null);
    }

    private async void MarkAllRead_Click(object sender, RoutedEventArgs e)
    {
        UpdateBellBadge(0);
        await AppState.Api.MarkNotificationsReadAsync(null);
        // Unlike opening the flyout, this reloads, so the badge returns to the server's count.
        await LoadNotificationsAsync();
    }

    private async void Notif_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on anything other than an AppNotification are ignored.
        if (e.ClickedItem is not AppNotification n) return;
        BellFlyout.Hide();
        var dialog = new ContentDialog
        {
            Title = n.Sender,
            Content = new StackPanel { Spacing = 8, Children =
            {
                new TextBlock { Text = n.Message ?? "", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = n.Ago, FontSize = 11, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"] },
            }},
            CloseButtonText = "Close",
            XamlRoot = this.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        BellFlyout.Hide();
        var confirm = new ContentDialog
        {
            Title = "Clear all notifications?",
            Content = "This permanently deletes all your notifications. This can't be undone.",
            PrimaryButtonText = "Clear all",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };
        // Any result but the primary button leaves notifications untouched; Close is the default
        // button, so Enter cancels.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        await AppState.Api.ClearNotificationsAsync(null);
        // Cleared locally after the server call instead of reloading.
        _notifs.Clear();
        BellEmpty.Visibility = Visibility.Visible;
        UpdateBellBadge(0);
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var (version, _) = await AppState.Api.GetLatestWindowsVersionAsync();
            if (string.IsNullOrEmpty(version)) return;
            // Compared with the running version, the one VersionLabel shows.
            if (!AppUpdater.IsNewer(version, AppInfo.Version)) return;
            // Matching is exact: dismissing 2.1.0 hides 2.1.0, but a later 2.2.0 shows the banner
            // again.
            if (AppUpdater.DismissedVersion == version) return;
            _pendingUpdateVersion = version;
            UpdateBannerSub.Text = $"Version v{version} is ready to install";
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch { /* non-fatal */ }
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Guards a click before any update was found.
        if (string.IsNullOrEmpty(_pendingUpdateVersion)) return;
        await AppUpdater.RunAutoUpdateAsync(this.XamlRoot, _pendingUpdateVersion);
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        // The dismissal is remembered only when a version is pending, but the banner hides either
        // way.
        if (!string.IsNullOrEmpty(_pendingUpdateVersion))
            AppUpdater.Dismiss(_pendingUpdateVersion);
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // The setting is read on every tick, so a change shows within a second; at 14:05 it gives
        // "14:05" in 24-hour mode, otherwise "02:05 PM" in an English culture.
        ClockText.Text = now.ToString(SettingsStore.Current.TimeFormat24 ? "HH:mm" : "hh:mm tt");
        DateText.Text = now.ToString("dddd, MMM d, yyyy");
    }

    private void UpdateStatus()
    {
        var p = AppState.Provider;
        var portal = p?.PortalUrl?.Replace("http://", "").Replace("https://", "") ?? "—";
        var name = AppState.ActivePlaylistName;
        // Falls back to the portal host until LoadPlaylistName has stored a name.
        var nameLabel = string.IsNullOrWhiteSpace(name) ? portal : name;
        var expiry = AppState.PlaylistExpiryLine();

        // Line 1 - playlist name and how long it has left, all on one line.
        PlaylistText.Text = p == null
            ? "No active playlist"
            : $"Playlist : {nameLabel}" + (string.IsNullOrEmpty(expiry) ? "" : $"  ·  {expiry}");
        PlayerStatusText.Text = $"Player : {AppState.StatusLine()}";

        // Line 2 - device code and the web app PIN.
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        // The whole PIN part is left out when no PIN is known.
        var pin = string.IsNullOrEmpty(AppState.WebPin) ? "" : $"   ·   Web PIN  {AppState.WebPin}";
        CodePinText.Text = $"Device  {code}{pin}";

        NoPlaylistBanner.Visibility = p == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadPlaylistExpiry()
    {
        try
        {
            await AppState.RefreshPlaylistInfoAsync();
            UpdateStatus();  // refresh UI with expiry data
        }
        catch { /* non-fatal */ }
    }

    private async void LoadPlaylistName()
    {
        try
        {
            var code = AppState.ShortCode; var pin = AppState.WebPin;
            // If no PIN loaded yet, try to register and get credentials
            if (App.Main != null && string.IsNullOrEmpty(pin))
            {
                // Pairing may set both code and PIN, so both are read again afterwards.
                await App.Main.RefreshPairingAsync();
                pin  = AppState.WebPin;
                code = AppState.ShortCode;
            }
            // Login needs both values; without them the status keeps its portal fallback.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(pin)) return;

            // Get token if we don't have one yet
            if (string.IsNullOrEmpty(AppState.MyToken))
            {
                // Logs in once and stores the token in AppState, so later loads skip this step.
                var login = await AppState.Api.MyLoginAsync(code, pin);
                // A failed login ends quietly and leaves the name unchanged.
                if (login?.Token == null) return;
                AppState.MyToken = login.Token;
            }

            // A null response is treated as an empty list.
            var playlists = await AppState.Api.MyGetPlaylistsAsync(AppState.MyToken) ?? new System.Collections.Generic.List<MyPlaylist>();
            // Prefers the playlist flagged active, otherwise the first; with no playlists nothing
            // changes.
            var active = playlists.FirstOrDefault(x => x.IsActive) ?? playlists.FirstOrDefault();
            if (active != null)
            {
                AppState.ActivePlaylistName = active.Name;
                UpdateStatus(); // refresh the status line with the real name
            }
        }
        catch { /* non-fatal */ }
    }

    private void GoPlaylists_Click(object sender, RoutedEventArgs e)
    => App.Main?.NavigateContent("playlists");

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        // The tile's Tag holds the content key; non-string or empty tags do nothing.
        if ((sender as FrameworkElement)?.Tag is string tag && !string.IsNullOrEmpty(tag))
            App.Main?.NavigateContent(tag);
    }

    private void Search_Click(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("search");
    private void Guide_Click(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("guide");
    private void Settings_Click(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("settings");

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var p = AppState.Provider;
        // With no provider there is nothing to refresh, so the user is sent to playlists instead.
        if (p == null) { App.Main?.NavigateContent("playlists"); return; }

        // the big loader takes over the screen while we work.
        RefreshLoader.Visibility = Visibility.Visible;
        RefreshSpin.Begin();
        // Not awaited, so the handler returns at once; RefreshAllAsync hides the loader.
        _ = RefreshAllAsync(p);
    }

    private async Task RefreshAllAsync(Provider p)
    {
        try
        {
            // The three lists reload one after another; a failure skips the remaining ones but
            // still falls through to hiding the loader.
            await AppState.Catalog.GetLiveAsync(p, force: true);
            await AppState.Catalog.GetMoviesAsync(p, force: true);
            await AppState.Catalog.GetSeriesAsync(p, force: true);
        }
        catch { /* non-fatal */ }

        // Runs whether the loads succeeded or not, so the loader never stays up after an error.
        DispatcherQueue.TryEnqueue(() =>
        {
            RefreshSpin.Stop();
            RefreshLoader.Visibility = Visibility.Collapsed;
            UpdateStatus();
        });
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => App.Main?.ToggleTheme();
    /// <summary>
    /// Exits the whole application, not just this page.
    /// </summary>
    private void Power_Click(object sender, RoutedEventArgs e) => Microsoft.UI.Xaml.Application.Current.Exit();
}
