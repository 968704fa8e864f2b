/*
 * Shows one movie's detail page. OnNavigatedTo takes the VodItem passed as the navigation
 * parameter and paints its name and cover at once. It then fetches fuller VodInfo from
 * AppState.Api, and ApplyInfo overwrites the images and fills in metadata, plot, credits and the
 * trailer button. The item and the fetched info live in fields that the click handlers read later,
 * so the trailer handler does nothing until the fetch finishes. Play, resume and favorite actions
 * key their stored state by the item's stream URL and refresh their widgets from those stores.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class VodDetailPage : Page
{
    private VodItem? _item;
    /// <summary>
    /// Stays null until GetVodInfoAsync returns a result; Trailer_Click reads it.
    /// </summary>
    private VodInfo? _info;

    public VodDetailPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _item = e.Parameter as VodItem;
        if (_item == null) return;

        // Paint the poster + backdrop the list already knows, instantly.
        TitleText.Text = _item.Name;
        SetImage(Poster, _item.Cover);
        SetBackdrop(Backdrop, _item.Cover);
        UpdateFavIcon();
        UpdateResume();

        var provider = AppState.Provider;
        // Without a provider or portal URL the page keeps only the list's data and never shows the
        // spinner.
        if (provider == null || string.IsNullOrEmpty(provider.PortalUrl)) return;

        Loading.IsActive = true;
        try
        {
            _info = await AppState.Api.GetVodInfoAsync(provider, _item.StreamId);
            if (_info != null) ApplyInfo(_info);
        }
        finally
        {
            // Placed in finally so the spinner stops even when the fetch throws.
            Loading.IsActive = false;
        }
    }

    private void ApplyInfo(VodInfo info)
    {
        if (!string.IsNullOrEmpty(info.Backdrop)) SetBackdrop(Backdrop, info.Backdrop);
        if (!string.IsNullOrEmpty(info.Poster)) SetImage(Poster, info.Poster);

        var meta = new List<string>();
        // Empty parts are skipped, so the separator never doubles; for example year 2010 and genre
        // Drama with no duration give "2010  ·  Drama".
        if (info.Year.Length > 0) meta.Add(info.Year);
        if (!string.IsNullOrWhiteSpace(info.Duration)) meta.Add(info.Duration.Trim());
        if (!string.IsNullOrWhiteSpace(info.Genre)) meta.Add(info.Genre.Trim());
        MetaText.Text = string.Join("  ·  ", meta);

        // A rating of exactly "0" counts as no rating and leaves the pill as it was.
        if (!string.IsNullOrWhiteSpace(info.Rating) && info.Rating != "0")
        {
            RatingText.Text = info.Rating.Trim();
            RatingPill.Visibility = Visibility.Visible;
        }

        PlotText.Text = info.PlotText;

        var cast = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Director)) cast.Add("Director: " + info.Director.Trim());
        if (!string.IsNullOrWhiteSpace(info.Cast)) cast.Add("Cast: " + info.Cast.Trim());
        CastText.Text = string.Join("\n", cast);

        TrailerBtn.Visibility = !string.IsNullOrWhiteSpace(info.Trailer) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetImage(Microsoft.UI.Xaml.Controls.Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // new Uri throws on a relative or malformed string; the empty catch keeps whatever image
        // was already shown.
        try { img.Source = new BitmapImage(new Uri(url)); } catch { }
    }

    private static void SetBackdrop(Microsoft.UI.Xaml.Controls.Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // Decoded at only 64 pixels wide, so a large backdrop image is shrunk while decoding.
        try { img.Source = new BitmapImage(new Uri(url)) { DecodePixelWidth = 64 }; } catch { }
    }

    private void UpdateResume()
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        long msRes = SettingsStore.GetResume(url);
        if (msRes > 0)
        {
            var ts = TimeSpan.FromMilliseconds(msRes);
            // Example: 3,725,000 ms is at least an hour and shows "Resume 1:02:05"; 125,000 ms
            // shows "Resume 2:05".
            ResumeText.Text = "Resume " + (ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss"));
            ResumeBtn.Visibility = Visibility.Visible;
        }
        else ResumeBtn.Visibility = Visibility.Collapsed;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        // Zeroing the saved position makes playback start from the beginning, and UpdateResume
        // hides the resume button for any value not above zero.
        SettingsStore.SaveResume(url, 0);
        RecentsStore.Add("movie", _item!.Name, url, _item.Cover);
        App.Main?.PlayUrl(url, _item.Name);
    }

    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        // Resume must NOT clear the saved position.
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        RecentsStore.Add("movie", _item!.Name, url, _item.Cover);
        App.Main?.PlayUrl(url, _item.Name);
    }

    private async void Trailer_Click(object sender, RoutedEventArgs e)
    {
        var trailer = _info?.Trailer;
        if (string.IsNullOrWhiteSpace(trailer)) return;
        // A value not starting with "http" is taken as a YouTube video id; launch failures are
        // ignored.
        var uri = trailer.StartsWith("http") ? trailer : "https://www.youtube.com/watch?v=" + trailer;
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri(uri)); } catch { }
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        var url = _item?.StreamUrl;
        if (string.IsNullOrEmpty(url)) return;
        FavoritesStore.Toggle("movie", _item!.Name, url, _item.Cover);
        UpdateFavIcon();
    }

    private void UpdateFavIcon()
    {
        var url = _item?.StreamUrl;
        bool fav = !string.IsNullOrEmpty(url) && FavoritesStore.IsFav(url);
        FavIcon.Glyph = fav ? "\uE735" : "\uE734";
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // With no back history, falls back to the movies section.
        if (Frame.CanGoBack) Frame.GoBack();
        else App.Main?.NavigateContent("movies");
    }
}
