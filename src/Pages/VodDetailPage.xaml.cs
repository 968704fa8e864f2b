using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class VodDetailPage : Page
{
    private VodItem? _item;
    private VodInfo? _info;

    public VodDetailPage()
    {
        InitializeComponent();
        // Polls once a second, so the download label also refreshes between Changed events.
        _dlTick.Tick += (_, _) => UpdateDownload();
        // Subscribed only while loaded and dropped on Unloaded, so the app-wide Downloads event
        // and the timer stop calling into a page that has left the tree.
        Loaded += (_, _) => { AppState.Downloads.Changed += UpdateDownload; _dlTick.Start(); };
        Unloaded += (_, _) => { AppState.Downloads.Changed -= UpdateDownload; _dlTick.Stop(); };
    }
    private readonly DispatcherTimer _dlTick = new() { Interval = TimeSpan.FromSeconds(1) };

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a VodItem leaves the page blank.
        _item = e.Parameter as VodItem;
        if (_item == null) return;

        TitleText.Text = _item.Name;
        SetImage(Poster, _item.Cover);
        SetBackdrop(Backdrop, _item.Cover);
        UpdateFavIcon();
        UpdateResume();
        UpdateDownload();
        Glass.StyleDetail(PlayBtn, new[] { ResumeBtn, TrailerBtn, FavBtn, DownloadBtn }, TitleText, _item.Cover, Backdrop, Scrim);

        var p = AppState.Provider;
        // Without a provider portal the page shows only the list item's name and cover.
        if (p == null || string.IsNullOrEmpty(p.PortalUrl)) return;
        // The finally block clears the ring even when the request throws.
        Loading.IsActive = true;
        try
        {
            _info = await AppState.Api.GetVodInfoAsync(p, _item.StreamId);
            if (_info != null) ApplyInfo(_info);
        }
        finally { Loading.IsActive = false; }
    }

    private void ApplyInfo(VodInfo info)
    {
        if (!string.IsNullOrEmpty(info.Backdrop)) SetBackdrop(Backdrop, info.Backdrop);
        if (!string.IsNullOrEmpty(info.Poster)) SetImage(Poster, info.Poster);
        var meta = new List<string>();
        if (info.Year.Length > 0) meta.Add(info.Year);
        if (!string.IsNullOrWhiteSpace(info.Duration)) meta.Add(info.Duration.Trim());
        if (!string.IsNullOrWhiteSpace(info.Genre)) meta.Add(info.Genre.Trim());
        MetaText.Text = string.Join("  ·  ", meta);
        var r = Ratings.Number(info.Rating);
        if (!string.IsNullOrEmpty(r)) { RatingText.Text = r; RatingPill.Visibility = Visibility.Visible; }
        PlotText.Text = info.PlotText;
        var cast = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Director)) cast.Add("Director: " + info.Director.Trim());
        if (!string.IsNullOrWhiteSpace(info.Cast)) cast.Add("Cast: " + info.Cast.Trim());
        CastText.Text = string.Join("\n", cast);
        TrailerBtn.Visibility = string.IsNullOrWhiteSpace(info.Trailer) ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void SetImage(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // new Uri throws on relative or malformed strings; the image then keeps its previous
        // source.
        try { img.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(url)); } catch { }
    }
    private static void SetBackdrop(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // Decoded only 64 pixels wide; UniformToFill then stretches it over the page, so it shows
        // soft and uses little memory.
        try { img.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(url)) { DecodePixelWidth = 64 }; } catch { }
    }

    private void UpdateResume()
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        var ms = SettingsStore.GetResume(url);
        if (ms > 0)
        {
            var t = TimeSpan.FromMilliseconds(ms);
            // For example, 3,725,000 ms shows "Resume 1:02:05" and 95,000 ms shows "Resume 1:35".
            ResumeText.Text = "Resume " + (t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss"));
            ResumeBtn.Visibility = Visibility.Visible;
        }
        else ResumeBtn.Visibility = Visibility.Collapsed;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        // Resume_Click differs only in leaving the saved position in place.
        SettingsStore.SaveResume(url, 0, 0); // play from start
        RecentsStore.Add("movie", _item!.Name, url, _item.Cover, null);
        App.Main?.PlayUrl(url, _item.Name);
    }

    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        RecentsStore.Add("movie", _item!.Name, url, _item.Cover, null);
        App.Main?.PlayUrl(url, _item.Name);
    }

    private async void Trailer_Click(object sender, RoutedEventArgs e)
    {
        var t = _info?.Trailer;
        if (string.IsNullOrWhiteSpace(t)) return;
        var url = t.StartsWith("http") ? t : "https://www.youtube.com/watch?v=" + t;
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri(url)); } catch { }
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        FavoritesStore.Toggle("movie", _item!.Name, url, _item.Cover);
        UpdateFavIcon();
    }

    private void UpdateDownload()
    {
        // d is null when no download matches; that arm shows "Download". States not listed show
        // "Queued".
        var d = AppState.Downloads.Find(_item?.StreamUrl);
        (DownloadIcon.Glyph, DownloadText.Text) = d?.State switch
        {
            DlState.Done => ("\uE73E", "Play offline"),
            DlState.Downloading => ("\uE896", $"Downloading {d.Pct:0}%"),
            DlState.Paused => ("\uE769", $"Paused {d.Pct:0}%"),
            DlState.Failed => ("\uE783", "Download failed"),
            DlState.Waiting => ("\uE896", "Retrying…"),
            null => ("\uE896", "Download"),
            _ => ("\uE896", "Queued"),
        };
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        var d = AppState.Downloads.Find(_item!.StreamUrl);
        // A finished download plays the local copy. Any other existing entry opens the downloads
        // page instead of queueing the movie twice.
        if (d?.State == DlState.Done) { DownloadUi.Play(d); return; }
        if (d != null) { App.Main?.NavigateContent("downloads"); return; }  // still going — manage it
        // Cancelling the folder choice adds nothing.
        if (!await DownloadUi.ChooseFolderAsync(XamlRoot, false)) return;
        AppState.Downloads.AddMovie(_item);
        UpdateDownload();
    }

    private void UpdateFavIcon()
    {
        var url = _item?.StreamUrl;
        var fav = !string.IsNullOrEmpty(url) && FavoritesStore.IsFav(url);
        FavIcon.Glyph = fav ? "\uE735" : "\uE734"; // filled / outline star
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the movie list when the page was opened with no back history.
        if (Frame.CanGoBack) Frame.GoBack(); else App.Main?.NavigateContent("movies");
    }
}
