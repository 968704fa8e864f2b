using System.Globalization;
using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>The player: one title, or an episode of the series in AppState.CurrentEpisodes.</summary>
public sealed partial class PlayerPage : Page
{
    /// <summary>What MainWindow hands the page: the address and the title shown over it.</summary>
    public sealed record Request(string Url, string Title);

    /// <summary>The title an episode plays under: "Show - S1E2  Title", as recents save it.</summary>
    public static string EpisodeTitle(string seriesName, Episode ep) => seriesName + " - " + ep.Display;

    /// <summary>A live channel (an Xtream /live/ path): it has no end, never resumes and can be recorded.</summary>
    internal static bool IsLive(string url) => ProviderUrl.StreamIdentity(url)?.StartsWith("live:") == true;

    /// <summary>Where a title starts, in ms: its saved point (none while resume is off); a live
    /// channel always starts at its live edge.</summary>
    internal static long StartAt(string url) => IsLive(url) ? 0 : SettingsStore.GetResume(url);

    /// <summary>Keeps a title's point with its length, while it plays and when it is left. Live
    /// channels keep nothing, nor does a title that has not started.</summary>
    internal static void Keep(string url, long timeMs, long lengthMs)
    {
        if (IsLive(url) || timeMs <= 0) return;
        SettingsStore.SaveResume(url, timeMs, lengthMs);
    }

    /// <summary>A title played to its end is marked watched; in a series the next episode of the
    /// queue follows. Null when there is none (not a series, or the last episode).</summary>
    internal static Episode? Ended(string url)
    {
        if (IsLive(url)) return null;
        SettingsStore.MarkWatched(url);
        return AppState.CurrentEpisodes == null ? null : StepTo(AppState.CurrentEpisodeIndex + 1);
    }

    /// <summary>Moves the series queue to episode <paramref name="index"/> and adds it to recents as
    /// SeriesDetailPage adds the first. Null when the queue has no such episode.</summary>
    internal static Episode? StepTo(int index)
    {
        var q = AppState.CurrentEpisodes;
        if (q == null || index < 0 || index >= q.Count) return null;
        AppState.CurrentEpisodeIndex = index;
        var ep = q[index];
        RecentsStore.Add("series", EpisodeTitle(AppState.CurrentSeriesName ?? "", ep), ep.StreamUrl,
            AppState.CurrentSeriesCover, AppState.CurrentSeriesId);
        return ep;
    }

    private LibVLC? _vlc;
    private MediaPlayer? _mp;
    private LocalRelay? _relay;
    private Request? _req;
    private string _url = "";
    private string _title = "";
    private bool _ended;
    private bool _clockMovesSeek;   // the seek bar is being moved by the clock, not by the user
    private int _ticks;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _hideBar = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _hideOsd = new() { Interval = TimeSpan.FromSeconds(2.5) };

    public PlayerPage()
    {
        InitializeComponent();
        Video.Initialized += Video_Initialized;
        _clock.Tick += (_, _) => Tick();
        _hideBar.Tick += (_, _) => { _hideBar.Stop(); if (_mp?.IsPlaying == true) ShowBar(false); };
        _hideOsd.Tick += (_, _) => { _hideOsd.Stop(); OsdBox.Visibility = Visibility.Collapsed; };
        VolumeSlider.Value = SettingsStore.Current.RememberVolume ? SettingsStore.Current.Volume : 100;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _req = e.Parameter as Request;
        if (_req != null) TitleText.Text = _req.Title;
        if (SettingsStore.Current.DefaultFullscreen) SetFullscreen(true);
    }

    // The swap chain is ready: the LibVLC instance is created with its options, then the title plays.
    private void Video_Initialized(object? sender, InitializedEventArgs e)
    {
        if (_vlc != null) return;
        _vlc = new LibVLC([.. e.SwapChainOptions, "--no-video-title-show"]);
        _mp = new MediaPlayer(_vlc) { EnableHardwareDecoding = SettingsStore.Current.HwDecode };
        _mp.Volume = (int)VolumeSlider.Value;
        // LibVLC raises its events on its own threads; the page answers them on the UI thread.
        _mp.EndReached += (_, _) => DispatcherQueue.TryEnqueue(OnEnded);
        _mp.EncounteredError += (_, _) => DispatcherQueue.TryEnqueue(OnError);
        Video.MediaPlayer = _mp;
        if (_req != null) Play(_req.Url, _req.Title);
        _clock.Start();
    }

    private void Play(string url, string title)
    {
        if (_mp == null || _vlc == null) return;
        _url = url; _title = title; _ended = false;
        TitleText.Text = title;
        var live = IsLive(url);
        // A live .ts stream goes through the loopback relay, so VLC's own demuxer reads the raw TS.
        var src = live && url.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
            ? (_relay ??= new LocalRelay()).PlayUrl(url) : url;
        using var media = new Media(_vlc, new Uri(src));
        media.AddOption($":network-caching={SettingsStore.Current.BufferMs}");
        var start = StartAt(url);
        if (start > 0) media.AddOption(":start-time=" + (start / 1000).ToString(CultureInfo.InvariantCulture));
        _mp.Play(media);
        ApplyAspect();
        var q = AppState.CurrentEpisodes;
        PrevBtn.Visibility = q != null && AppState.CurrentEpisodeIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextBtn.Visibility = q != null && AppState.CurrentEpisodeIndex + 1 < q.Count ? Visibility.Visible : Visibility.Collapsed;
        RecBtn.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        ShowBar(true);
    }

    // The clock: play state, seek bar and time, the subtitle button, the recording label; every
    // five seconds the point is kept.
    private void Tick()
    {
        if (_mp == null) return;
        long t = _mp.Time, len = _mp.Length;
        PlayIcon.Glyph = _mp.IsPlaying ? "\uE769" : "\uE768";
        SeekRow.Visibility = len > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (len > 0)
        {
            _clockMovesSeek = true;
            Seek.Maximum = len / 1000.0;
            Seek.Value = Math.Max(0, t) / 1000.0;
            _clockMovesSeek = false;
            TimeText.Text = Clock(t) + " / " + Clock(len);
        }
        SubtitleMenu.Dim(SubBtn, _mp);
        var rec = AppState.Recorder;
        RecText.Text = rec.IsRecording ? $"⏹ Recording {Clock((long)rec.Elapsed.TotalMilliseconds)}" : "⏺ Record";
        if (++_ticks % 10 == 0 && _mp.IsPlaying) Keep(_url, t, len);
    }

    private static string Clock(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
    }

    private void OnEnded()
    {
        if (_mp == null) return;
        _ended = true;
        if (Ended(_url) is { } next) { Play(next.StreamUrl, EpisodeTitle(AppState.CurrentSeriesName ?? "", next)); return; }
        ShowOsd(IsLive(_url) ? "The stream stopped" : "Finished");
        ShowBar(true);
    }

    private async void OnError()
    {
        if (_mp == null) return;
        ShowOsd("Cannot play " + _title);
        var d = await ProviderDiagnosis.RunAsync(AppState.Provider);
        if (_mp != null && XamlRoot != null) await ProviderDiagnosis.ShowAsync(XamlRoot, d);
    }

    private void ShowOsd(string text)
    {
        Osd.Text = text;
        OsdBox.Visibility = Visibility.Visible;
        _hideOsd.Stop(); _hideOsd.Start();
    }

    // The bar shows, and the subtitles sit above it, while the pointer moves; it hides again later.
    private void ShowBar(bool on)
    {
        var v = on ? Visibility.Visible : Visibility.Collapsed;
        Bar.Visibility = TopBar.Visibility = v;
        if (_mp != null) SubtitleMenu.SetMargin(_mp, on ? (int)Math.Max(Bar.ActualHeight, 96) : 0);
        if (on) { _hideBar.Stop(); _hideBar.Start(); }
    }

    private void Root_PointerMoved(object sender, PointerRoutedEventArgs e) => ShowBar(true);

    private void ApplyAspect()
    {
        if (_mp == null) return;
        // Fit keeps the picture's own shape; Fill stretches it to the view; 16:9 and 4:3 force one.
        _mp.Scale = 0;
        _mp.AspectRatio = SettingsStore.Current.AspectRatio switch
        {
            "Fill" when Video.ActualWidth > 0 && Video.ActualHeight > 0 => $"{(int)Video.ActualWidth}:{(int)Video.ActualHeight}",
            "16:9" or "4:3" => SettingsStore.Current.AspectRatio,
            _ => null,
        };
    }

    private void Video_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyAspect();

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_mp == null) return;
        if (_ended) { Play(_url, _title); return; }
        if (_mp.IsPlaying) _mp.SetPause(true); else _mp.Play();
    }

    private void Seek_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_clockMovesSeek && _mp != null && _mp.IsSeekable) _mp.Time = (long)(e.NewValue * 1000);
    }

    private void Volume_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_mp != null) _mp.Volume = (int)e.NewValue;
        if (SettingsStore.Current.RememberVolume) SettingsStore.Current.Volume = (int)e.NewValue;
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => Step(1);

    private void Step(int by)
    {
        if (_mp != null) Keep(_url, _mp.Time, _mp.Length);
        if (StepTo(AppState.CurrentEpisodeIndex + by) is { } ep)
            Play(ep.StreamUrl, EpisodeTitle(AppState.CurrentSeriesName ?? "", ep));
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        var rec = AppState.Recorder;
        if (rec.IsRecording) { rec.Stop(); ShowOsd("Recording saved"); }
        else ShowOsd(rec.Start(_url, _title) ? "Recording " + _title : "Recording could not start");
        Tick();
    }

    private void SubMenu_Opening(object sender, object e)
    {
        if (_mp != null) SubtitleMenu.Fill(SubMenu, _mp, ShowOsd);
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e) =>
        SetFullscreen(App.Main?.AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen);

    private static void SetFullscreen(bool on)
    {
        if (App.Main is not { } w || (w.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) == on) return;
        w.AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();

    // Leaving the player keeps the point and the volume, leaves full screen and releases the player.
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _clock.Stop(); _hideBar.Stop(); _hideOsd.Stop();
        if (SettingsStore.Current.RememberVolume) SettingsStore.Save();
        SetFullscreen(false);
        var (mp, vlc, relay) = (_mp, _vlc, _relay);
        _mp = null; _vlc = null; _relay = null;
        if (mp == null) return;
        if (!_ended) Keep(_url, mp.Time, mp.Length);
        Video.MediaPlayer = null;
        // Stop waits for LibVLC's threads, so it runs off the UI thread.
        _ = Task.Run(() => { mp.Stop(); mp.Dispose(); vlc?.Dispose(); relay?.Dispose(); });
    }
}
