/*
 * Shows one series passed in as the navigation parameter. It first fills the title, plot and
 * images from that item, then fetches the episodes and fuller metadata from the provider API, and
 * lets the user pick a season. The episode list's ItemsSource is the shared state here: ShowSeason
 * filters _all into it, and Play_Click and PlayEpisode read it back, so playback queues only the
 * visible season. Favorites and recents go through static stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class SeriesDetailPage : Page
{
    private SeriesItem? _series;
    /// <summary>
    /// Every episode of the series across all seasons. It stays empty until LoadAsync finishes, so
    /// pressing Play before then does nothing.
    /// </summary>
    private List<Episode> _all = new();
    /// <summary>
    /// Season currently shown; null means all episodes are listed.
    /// </summary>
    private string? _season;

    public SeriesDetailPage() => InitializeComponent();

    /// <summary>
    /// For series id 42 this gives "series:42". Both callers check _series for null before using
    /// it.
    /// </summary>
    private string FavKey => $"series:{_series?.SeriesId}";

    /// <summary>
    /// The basic fields are set before the await so the page shows something while episodes load. A
    /// parameter that is not a SeriesItem leaves the page blank.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _series = e.Parameter as SeriesItem;
        if (_series is null) return;
        TitleText.Text = _series.Name;
        PlotText.Text = _series.Plot ?? "";
        SetImage(Cover, _series.Cover);
        SetBackdrop(Backdrop, _series.Cover);
        UpdateFavIcon();
        await LoadAsync();
    }

    /// <summary>
    /// Returns early when there is no provider. The finally turns the spinner off even if the API
    /// call throws.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        var p = AppState.Provider;
        if (p is null || _series is null) return;
        Loading.IsActive = true;
        try
        {
            var (meta, eps) = await AppState.Api.GetSeriesInfoAsync(p, _series.SeriesId);
            _all = eps;
            if (meta is not null) ApplyMeta(meta);

            // NumKey makes "10" sort after "2". Non-numeric season names get key 0 and sort before
            // "1", and OrderBy keeps their first-seen order among ties.
            var seasons = eps.Select(x => x.Season).Distinct().OrderBy(NumKey).ToList();
            BuildSeasonPills(seasons);
            ShowSeason(seasons.Count > 0 ? seasons[0] : null);
        }
        finally { Loading.IsActive = false; }
    }

    private void BuildSeasonPills(List<string> seasons)
    {
        SeasonPanel.Children.Clear();
        // With zero or one season no pills are built, so a single season shows without a picker.
        if (seasons.Count <= 1) return;
        foreach (var s in seasons)
        {
            var pill = new Button
            {
                Content = s,
                Width = 48, Height = 48,
                CornerRadius = new CornerRadius(24),
                Tag = s,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(),
                Translation = new System.Numerics.Vector3(0, 0, 16),
                Shadow = new ThemeShadow(),
            };
            // The tag holds the season string, so ShowSeason can both filter by it and match it to
            // the highlighted pill.
            pill.Click += (_, _) => ShowSeason((string)pill.Tag);
            // Scales by 1.18 around the pill's center, as set by RenderTransformOrigin;
            // PointerExited restores 1.0.
            pill.PointerEntered += (_, _) =>
            {
                ((ScaleTransform)pill.RenderTransform).ScaleX = ((ScaleTransform)pill.RenderTransform).ScaleY = 1.18;
            };
            pill.PointerExited += (_, _) =>
            {
                ((ScaleTransform)pill.RenderTransform).ScaleX = ((ScaleTransform)pill.RenderTransform).ScaleY = 1.0;
            };
            SeasonPanel.Children.Add(pill);
        }
    }

    private void ShowSeason(string? season)
    {
        _season = season;
        // A null season lists everything. Otherwise a new filtered list becomes the source, and
        // PlayEpisode later uses it as the play queue.
        EpisodeList.ItemsSource = season is null ? _all : _all.Where(x => x.Season == season).ToList();
        foreach (var child in SeasonPanel.Children)
        {
            if (child is Button b)
            {
                // Every pill is restyled on each call, so only the one whose tag equals the season
                // gets the brand brush.
                bool on = (string?)b.Tag == season;
                b.Background = on ? (Brush)Application.Current.Resources["BrandCyanBrush"]!
                                  : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 42, 53, 80));
                b.Foreground = on ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 6, 18, 26))
                                  : new SolidColorBrush(Microsoft.UI.Colors.White);
            }
        }
    }

    /// <summary>
    /// API values replace the navigation values only where they are non-empty, so a sparse response
    /// keeps the earlier cover and plot.
    /// </summary>
    private void ApplyMeta(SeriesMeta m)
    {
        if (!string.IsNullOrEmpty(m.Backdrop)) SetBackdrop(Backdrop, m.Backdrop);
        if (!string.IsNullOrEmpty(m.Cover)) SetImage(Cover, m.Cover);
        if (!string.IsNullOrWhiteSpace(m.Plot)) PlotText.Text = m.Plot;
        var meta = new List<string>();
        if (m.Year.Length > 0) meta.Add(m.Year);
        if (!string.IsNullOrWhiteSpace(m.Genre)) meta.Add(m.Genre.Trim());
        // Year "2019" and genre " Drama " give "2019  ·  Drama"; empty parts are dropped, so no
        // stray separator appears.
        MetaText.Text = string.Join("  ·  ", meta);
        // A rating of "0" counts as no rating, and the pill keeps its XAML visibility.
        if (!string.IsNullOrWhiteSpace(m.Rating) && m.Rating != "0")
        {
            RatingText.Text = m.Rating.Trim();
            RatingPill.Visibility = Visibility.Visible;
        }
        var cast = new List<string>();
        if (!string.IsNullOrWhiteSpace(m.Director)) cast.Add("Director: " + m.Director.Trim());
        if (!string.IsNullOrWhiteSpace(m.Cast)) cast.Add("Cast: " + m.Cast.Trim());
        CastText.Text = string.Join("\n", cast);
    }

    private static void SetImage(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // A relative or malformed URL makes the Uri constructor throw; the catch leaves the
        // previous image in place.
        try { img.Source = new BitmapImage(new Uri(url)); } catch { }
    }

    private static void SetBackdrop(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // The backdrop is decoded at 64 pixels wide whatever the source size, which keeps decode
        // memory small.
        try { img.Source = new BitmapImage(new Uri(url)) { DecodePixelWidth = 64 }; } catch { }
    }

    private static int NumKey(string s) => int.TryParse(s, out var n) ? n : 0;

    private void Episode_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Episode ep) PlayEpisode(ep);
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Plays the first episode of the visible season, or of all episodes when no source is set.
        var first = (EpisodeList.ItemsSource as IEnumerable<Episode>)?.FirstOrDefault() ?? _all.FirstOrDefault();
        if (first is not null) PlayEpisode(first);
    }

    private void PlayEpisode(Episode ep)
    {
        if (string.IsNullOrEmpty(ep.StreamUrl)) return;
        // The visible list is the queue, and IndexOf finds the clicked episode in it; if it is not
        // found, playback starts at index 0.
        var list = (EpisodeList.ItemsSource as IEnumerable<Episode>)?.ToList() ?? _all;
        int idx = list.IndexOf(ep);
        string title = _series?.Name + " - " + ep.Display;
        RecentsStore.Add("series", title, ep.StreamUrl, _series?.Cover);
        App.Main?.PlaySeries(list, idx < 0 ? 0 : idx, _series?.Name ?? "");
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        if (_series is null) return;
        // Toggle adds or removes the entry under FavKey, and the icon is then refreshed from the
        // store.
        FavoritesStore.Toggle("series", _series.Name, FavKey, _series.Cover);
        UpdateFavIcon();
    }

    private void UpdateFavIcon()
    {
        bool on = _series is not null && FavoritesStore.IsFav(FavKey);
        FavIcon.Glyph = on ? "\uE735" : "\uE734";
        FavIcon.Foreground = on ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 193, 7))
                                : (Brush)Application.Current.Resources["TextPrimaryBrush"]!;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // With no back history, navigation goes to the series section instead.
        if (Frame.CanGoBack) Frame.GoBack();
        else App.Main?.NavigateContent("series");
    }
}
