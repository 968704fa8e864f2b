using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Models;
using SelviLio.Pages;
using SelviLio.Services;
using Windows.Storage.Streams;

namespace SelviLio;

/// <summary>
/// The one window: the activation gate over a content frame that hosts the pages. At start it asks
/// the account backend about this device; only an active or trial answer opens the home screen.
/// </summary>
public sealed partial class MainWindow : Window
{
    // Section keys that pages pass to NavigateContent, for the pages in this build.
    private static readonly Dictionary<string, Type> Sections = new()
    {
        ["playlists"] = typeof(PlaylistsPage),
        ["live"] = typeof(LivePage),
        ["multiview"] = typeof(MultiViewPage),
        ["recent"] = typeof(RecentsPage),
        ["guide"] = typeof(GuidePage),
        ["catchup"] = typeof(GuidePage),   // catch-up lives in the guide
        ["recordings"] = typeof(RecordingsPage),
        ["movies"] = typeof(MoviesPage),
        ["series"] = typeof(SeriesPage),
        ["search"] = typeof(SearchPage),
        ["favorites"] = typeof(FavoritesPage),
        ["downloads"] = typeof(DownloadsPage),
        ["settings"] = typeof(SettingsPage),
    };

    private readonly DispatcherTimer _poll = new();
    private DateTime _codeShownAt;
    private string? _qrUrl;   // the manage URL the QR image shows
    private bool _started;    // home has been opened once in this run
    private readonly TrayIcon _tray;
    private readonly TaskbarProgress _taskbar = new();
    private readonly HashSet<DownloadJob> _finished;   // downloads whose balloon was shown, or done at start

    public MainWindow()
    {
        InitializeComponent();
        Title = "SelviLio";
        _tray = new TrayIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "SelviLio.ico"));
        _tray.SetTip(Title);
        _tray.Open += BringToFront;
        _tray.BalloonClicked += () => { BringToFront(); NavigateContent("downloads"); };
        _tray.BuildMenu = () => new() { new("Open", BringToFront, IsDefault: true), new("Exit", ExitFromTray) };
        _finished = AppState.Downloads.Jobs.Where(j => j.IsDone).ToHashSet();
        AppState.Downloads.Changed += OnDownloadsChanged;
        Closed += (_, _) => { AppState.Downloads.Changed -= OnDownloadsChanged; _tray.Dispose(); };
        ShowDownloads();
        _poll.Tick += async (_, _) => { _poll.Stop(); await CheckAsync(); };
        _ = CheckAsync();
    }

    /// <summary>The licence gate: only a server answer of "active" or "trial" lets the user in.</summary>
    internal static bool Unlocks(DeviceCheckResponse? r) => r?.Status is "active" or "trial";

    /// <summary>The channel that plays when the gate first opens home: the last one watched, when
    /// AutoPlayLast is on and one is saved; else null.</summary>
    internal static (string Url, string Name)? StartChannel(AppSettings s) =>
        s.AutoPlayLast && !string.IsNullOrEmpty(s.LastChannelUrl) ? (s.LastChannelUrl, s.LastChannelName ?? "") : null;

    /// <summary>
    /// Takes a device-check answer into AppState: the device's code, web PIN, pages, status and
    /// expiry; the provider only when the answer unlocks the app. Returns whether it does.
    /// </summary>
    internal static bool Admit(DeviceCheckResponse? r)
    {
        if (r == null) return false;
        if (!string.IsNullOrEmpty(r.ShortCode)) AppState.ShortCode = r.ShortCode;
        AppState.WebPin = r.PairingPin;
        AppState.ManageUrl = r.ManageUrl;
        AppState.ProviderPanelUrl = r.ProviderPanelUrl;
        AppState.AccountStatus = r.Status;
        AppState.ExpiryDate = r.ExpiryDate;
        AppState.HoursRemaining = r.HoursRemaining;
        if (!Unlocks(r)) return false;
        var old = AppState.Provider is { } p ? ProviderKey.For(p) : null;
        AppState.Provider = r.Provider;
        // Another playlist: the lists in memory belong to the old one.
        if (old != (AppState.Provider is { } n ? ProviderKey.For(n) : null)) AppState.Catalog.Clear();
        return true;
    }

    // Asks the server, then opens home or shows the activation view; the view polls until the
    // answer unlocks.
    private async Task CheckAsync()
    {
        var r = await AppState.Api.CheckDeviceAsync();
        if (Admit(r))
        {
            ShowHome();
            // Only the first opening of home in this run resumes the last channel.
            if (!_started && StartChannel(SettingsStore.Current) is { } ch) PlayUrl(SettingsStore.ResolveStreamUrl(ch.Url), ch.Name);
            _started = true;
        }
        else await ShowActivationAsync(r);
    }

    private async Task ShowActivationAsync(DeviceCheckResponse? r)
    {
        if (_codeShownAt == default) _codeShownAt = DateTime.UtcNow;
        ActivationView.Visibility = Visibility.Visible;
        Checking.IsActive = false;
        CodeText.Text = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        GateStatus.Text = r == null
            ? AppState.Api.LastCheckError ?? "The activation server did not answer."
            : "Status: " + r.Status;
        if (_qrUrl != AppState.ManageUrl)
        {
            _qrUrl = AppState.ManageUrl;
            QrImage.Source = string.IsNullOrEmpty(_qrUrl) ? null : await PngAsync(QrHelper.PngBytes(_qrUrl));
        }
        _poll.Interval = ActivationPoll.Interval(DateTime.UtcNow - _codeShownAt);
        _poll.Start();
    }

    private static async Task<BitmapImage> PngAsync(byte[] png)
    {
        var bmp = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);
        await bmp.SetSourceAsync(stream);
        return bmp;
    }

    private void ShowHome()
    {
        _poll.Stop();
        _codeShownAt = default;
        ActivationView.Visibility = Visibility.Collapsed;
        ContentFrame.Navigate(typeof(DashboardPage));
        ContentFrame.BackStack.Clear();
    }

    public void NavigateContent(string key)
    {
        if (Sections.TryGetValue(key, out var page)) ContentFrame.Navigate(page);
    }

    /// <summary>Plays one title (a channel, movie, catch-up, recording or downloaded file).</summary>
    public void PlayUrl(string url, string title)
    {
        AppState.CurrentEpisodes = null;
        ContentFrame.Navigate(typeof(PlayerPage), new PlayerPage.Request(url, title));
    }

    /// <summary>Plays episode <paramref name="index"/> of <paramref name="queue"/>; the player moves
    /// through the rest of the queue.</summary>
    public void PlaySeries(List<Episode> queue, int index, string seriesName, string? seriesId = null, string? cover = null)
    {
        AppState.CurrentEpisodes = queue;
        AppState.CurrentEpisodeIndex = index;
        AppState.CurrentSeriesName = seriesName;
        AppState.CurrentSeriesId = seriesId;
        AppState.CurrentSeriesCover = cover;
        ContentFrame.Navigate(typeof(PlayerPage), new PlayerPage.Request(queue[index].StreamUrl, PlayerPage.EpisodeTitle(seriesName, queue[index])));
    }

    /// <summary>A saved episode row of Favourites or Recents: its series continues where it was left;
    /// a row that cannot be matched plays its own URL.</summary>
    public async void PlaySavedEpisode(UserItem item)
    {
        var (queue, index) = await SavedEpisodeAsync(item, AppState.Provider);
        if (queue == null) { PlayUrl(item.Url, item.Name); return; }
        var cut = item.Name.LastIndexOf(" - S", StringComparison.Ordinal);
        PlaySeries(queue, index, cut > 0 ? item.Name[..cut] : item.Name, item.SeriesId, item.Cover);
    }

    /// <summary>The series of a saved episode row and the episode to play: the row is re-pointed at
    /// the current provider and found among the series' episodes, then SettingsStore.ContinueIndex
    /// decides. No queue when the row cannot be matched.</summary>
    internal static async Task<(List<Episode>? Queue, int Index)> SavedEpisodeAsync(UserItem item, Provider? p)
    {
        if (p == null || !int.TryParse(item.SeriesId, out var seriesId)) return (null, 0);
        var id = ProviderUrl.StreamIdentity(ProviderUrl.RebindToProvider(item.Url, p));
        if (id == null) return (null, 0);
        var eps = await AppState.Api.GetEpisodesAsync(p, seriesId);
        var saved = eps.FindIndex(ep => ProviderUrl.StreamIdentity(ep.StreamUrl) == id);
        if (saved < 0) return (null, 0);
        return (eps, SettingsStore.ContinueIndex(eps.Select(ep => ep.StreamUrl).ToList(), saved));
    }

    /// <summary>The previous page, else home.</summary>
    public void GoBack()
    {
        if (ContentFrame.CanGoBack) ContentFrame.GoBack();
        else ShowHome();
    }

    /// <summary>Runs the device check again to refresh the code, web PIN and account fields.</summary>
    public async Task RefreshPairingAsync()
    {
        var r = await AppState.Api.CheckDeviceAsync();
        if (r == null) return;
        if (!Admit(r)) await ShowActivationAsync(r);
    }

    /// <summary>After a playlist change on the account: takes the server's active playlist and
    /// shows the home screen again.</summary>
    public void ReloadActiveProvider() => _ = CheckAsync();

    public async Task OpenManageWebAsync()
    {
        if (Uri.TryCreate(AppState.ManageUrl, UriKind.Absolute, out var u))
            await Windows.System.Launcher.LaunchUriAsync(u);
    }

    public void ToggleTheme()
    {
        if (Content is FrameworkElement root)
            root.RequestedTheme = root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
    }

    /// <summary>Simple viewer mode off or on; the home screen is built again to match.</summary>
    public void SetAdvancedUi(bool on)
    {
        SettingsStore.Current.AdvancedUi = on;
        SettingsStore.Save();
        if (ActivationView.Visibility == Visibility.Collapsed) ShowHome();
    }

    // Changed can come from the download worker's thread (a queue resumed at start).
    private void OnDownloadsChanged() => DispatcherQueue.TryEnqueue(ShowDownloads);

    /// <summary>The download queue on the taskbar button: the running job's percent, Paused while a
    /// job is paused and none runs, nothing when idle; and a tray balloon for each finished job.</summary>
    private void ShowDownloads()
    {
        var jobs = AppState.Downloads.Jobs;
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        if (jobs.FirstOrDefault(j => j.State is DlState.Downloading or DlState.Waiting) is { } run)
            _taskbar.Set(hwnd, TaskbarProgress.State.Normal, run.Pct);
        else if (jobs.FirstOrDefault(j => j.State == DlState.Paused) is { } paused)
            _taskbar.Set(hwnd, TaskbarProgress.State.Paused, paused.Pct);
        else _taskbar.Set(hwnd, TaskbarProgress.State.None);
        foreach (var j in jobs.Where(j => j.IsDone && _finished.Add(j)))
            _tray.Balloon("Download finished", j.Title);
    }

    // Running downloads are confirmed first, as before an update; they continue at the next start.
    // Closing the one window ends the app and, through Closed, removes the tray icon.
    private void ExitFromTray()
    {
        if (AppState.Downloads.ActiveCount > 0
            && !_tray.Confirm("Downloads are running. Exit anyway? They will continue the next time SelviLio starts.")) return;
        Close();
    }

    /// <summary>Raises the window when a second launch hands its activation here.</summary>
    public void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        Activate();
    }
}
