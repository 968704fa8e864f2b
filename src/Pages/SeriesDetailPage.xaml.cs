/*
 * Shows one series: it takes a SeriesItem as the navigation parameter and fills the title, plot,
 * cover and backdrop at once. It then loads metadata and episodes through AppState.Api and builds
 * the season pills. Choosing a season replaces the episode list's ItemsSource. Playback, the
 * season download button and its label all read that list, so ShowSeason has to run before they
 * do. Downloads are looked up in AppState.Downloads by stream URL, and favourites are toggled in
 * FavoritesStore under a "series:" key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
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
    /// <summary>
    /// Set on every navigation; when it is null, every handler returns early.
    /// </summary>
    private SeriesItem? _series;
    /// <summary>
    /// Every episode from the last load. It starts empty, so Play or Download before loading
    /// finishes has nothing to act on.
    /// </summary>
    private List<Episode> _all = new();
    /// <summary>
    /// The season on screen. It is null only when no seasons were found, and it feeds the download
    /// button and dialog labels.
    /// </summary>
    private string? _season;

    /// <summary>Favourite-list key for this series.</summary>
    private string FavKey => $"series:{_series?.SeriesId}";

    public SeriesDetailPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _series = e.Parameter as SeriesItem;
        // A parameter that is missing or of another type leaves the page with its XAML defaults
        // and skips loading.
        if (_series == null) return;

        TitleText.Text = _series.Name;
        PlotText.Text = _series.Plot ?? "";
        SetImage(Cover, _series.Cover);
        SetBackdrop(Backdrop, _series.Cover);
        UpdateFavIcon();
        Glass.StyleDetail(PlayBtn, new[] { FavBtn, SeasonDlBtn }, TitleText, _series.Cover, Backdrop, Scrim);

        // The fields from the series item are already visible while the network load runs.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var p = AppState.Provider;
        // Without a provider nothing loads and the episode list stays empty.
        if (p == null || _series == null) return;

        // Cleared in finally, so the spinner stops even if the API call throws.
        Loading.IsActive = true;
        try
        {
            var (meta, episodes) = await AppState.Api.GetSeriesInfoAsync(p, _series.SeriesId);
            _all = episodes;

            // With no metadata the texts and images from the series item stay as they are.
            if (meta != null) ApplyMeta(meta);

            // Seasons are sorted by their number, so "10", "2", "1" becomes "1", "2", "10". Labels
            // that are not numbers get key 0 and sort ahead of "1", keeping the order in which
            // they were first seen.
            var seasons = _all.Select(x => x.Season).Distinct().OrderBy(NumKey).ToList();
            BuildSeasonPills(seasons);
            // Opens on the first season in that order. With no episodes it passes null, which
            // shows the whole (empty) list.
            ShowSeason(seasons.Count > 0 ? seasons[0] : null);
        }
        finally
        {
            Loading.IsActive = false;
        }
    }

    /// <summary>One pill per season — one click to jump straight to that season's episodes.</summary>
    private void BuildSeasonPills(List<string> seasons)
    {
        SeasonPanel.Children.Clear();
        // Zero or one season gets no pills because there is nothing to switch between. ShowSeason
        // still filters to the single season.
        if (seasons.Count <= 1) return;

        foreach (var s in seasons)
        {
            // Tag holds the season string, which ShowSeason compares to pick the highlighted pill.
            var pill = new Button { Content = s, Width = 48, Height = 48, CornerRadius = new CornerRadius(24), Tag = s, FontWeight = FontWeights.SemiBold };
            pill.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            // Each pill gets its own ScaleTransform, centred by the origin above, which the hover
            // handlers cast and resize.
            pill.RenderTransform = new ScaleTransform();
            // Lift the pill toward the viewer with a soft shadow behind it.
            pill.Translation = new System.Numerics.Vector3(0, 0, 16);
            pill.Shadow = new ThemeShadow();
            pill.Click += (_, _) => ShowSeason((string?)pill.Tag);
            // Hovering grows the pill by 18% around its centre, and leaving the pill restores it.
            pill.PointerEntered += (_, _) => { var t = (ScaleTransform)pill.RenderTransform; t.ScaleX = t.ScaleY = 1.18; };
            pill.PointerExited += (_, _) => { var t = (ScaleTransform)pill.RenderTransform; t.ScaleX = t.ScaleY = 1.0; };
            SeasonPanel.Children.Add(pill);
        }
    }

    private void ShowSeason(string? season)
    {
        _season = season;
        // A null season shows _all itself; any other season shows a new filtered list.
        EpisodeList.ItemsSource = season == null ? _all : _all.Where(x => x.Season == season).ToList();
        // Must follow the ItemsSource change, because the download label counts the episodes now
        // in the list.
        UpdateSeasonDownload();
        foreach (var child in SeasonPanel.Children)
        {
            if (child is not Button b) continue;
            bool sel = (string?)b.Tag == season;
            // Selected: cyan fill with dark content; unselected: glass pill with white content.
            b.Background = sel ? (Brush)Application.Current.Resources["BrandCyanBrush"]
                               : new SolidColorBrush(ColorHelper.FromArgb(255, 42, 53, 80));
            b.Foreground = sel ? new SolidColorBrush(ColorHelper.FromArgb(255, 6, 18, 26))
                               : new SolidColorBrush(Colors.White);
        }
    }

    private void ApplyMeta(SeriesMeta m)
    {
        // Each metadata field replaces the series item's value only when it is non-empty.
        if (!string.IsNullOrEmpty(m.Backdrop)) SetBackdrop(Backdrop, m.Backdrop);
        if (!string.IsNullOrEmpty(m.Cover)) SetImage(Cover, m.Cover);
        if (!string.IsNullOrWhiteSpace(m.Plot)) PlotText.Text = m.Plot;

        var meta = new List<string>();
        if (m.Year.Length > 0) meta.Add(m.Year);
        if (!string.IsNullOrWhiteSpace(m.Genre)) meta.Add(m.Genre.Trim());
        // Year and genre are joined with a spaced dot, for example "2019  ·  Drama", and the text
        // is empty when both are missing.
        MetaText.Text = string.Join("  ·  ", meta);

        var rating = Services.Ratings.Number(m.Rating);
        // The rating pill is only ever shown here, when Ratings.Number gives a non-empty string.
        if (rating is { Length: > 0 }) { RatingText.Text = rating; RatingPill.Visibility = Visibility.Visible; }

        var credits = new List<string>();
        if (!string.IsNullOrWhiteSpace(m.Director)) credits.Add("Director: " + m.Director.Trim());
        if (!string.IsNullOrWhiteSpace(m.Cast)) credits.Add("Cast: " + m.Cast.Trim());
        CastText.Text = string.Join("\n", credits);
    }

    private static void SetImage(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // An invalid URL makes the Uri constructor throw. The error is swallowed and the image
        // keeps its previous source.
        try { img.Source = new BitmapImage(new Uri(url)); } catch { }
    }

    /// <summary>Decoded small for the backdrop this page shows — it's scaled up either way,
    /// so full-resolution decode buys nothing and costs the frame rate.</summary>
    private static void SetBackdrop(Image img, string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // Decoded 64 pixels wide before it is stretched over the backdrop.
        try { img.Source = new BitmapImage(new Uri(url)) { DecodePixelWidth = 64 }; } catch { }
    }

    /// <summary>
    /// Any label that does not parse as a number sorts as 0.
    /// </summary>
    private static int NumKey(string s) => int.TryParse(s, out var n) ? n : 0;

    private void Episode_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Episode ep) PlayEpisode(ep);
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Plays the first episode of the visible season, and falls back to the first of the whole
        // series.
        var ep = (EpisodeList.ItemsSource as IEnumerable<Episode>)?.FirstOrDefault() ?? _all.FirstOrDefault();
        if (ep != null) PlayEpisode(ep);
    }

    private void PlayEpisode(Episode ep)
    {
        if (string.IsNullOrEmpty(ep.StreamUrl)) return;
        // The queue is the visible list, so playback continues through this season only. An index
        // that is not found starts the queue at 0.
        var queue = (EpisodeList.ItemsSource as IEnumerable<Episode>)?.ToList() ?? _all;
        var idx = queue.IndexOf(ep);
        RecentsStore.Add("series", _series?.Name + " - " + ep.Display, ep.StreamUrl, _series?.Cover,
            _series?.SeriesId.ToString());
        App.Main?.PlaySeries(queue, idx < 0 ? 0 : idx, _series?.Name ?? "",
            _series?.SeriesId.ToString(), _series?.Cover);
    }

    /// <summary>Episodes in the season currently on screen (the whole series if no season pill).</summary>
    private List<Episode> SeasonEpisodes() => (EpisodeList.ItemsSource as IEnumerable<Episode>)?.ToList() ?? _all;

    /// <summary>Shows the download-every-episode button only while the current season has
    /// downloadable episodes, and labels it with how many are queued/done/ready.</summary>
    private void UpdateSeasonDownload()
    {
        // Episodes without a stream URL cannot be downloaded and are left out of every count.
        var downloadable = SeasonEpisodes().Where(x => !string.IsNullOrEmpty(x.StreamUrl)).ToList();
        SeasonDlBtn.Visibility = downloadable.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        int queued = downloadable.Count(x => AppState.Downloads.Find(x.StreamUrl) != null);
        int ready = downloadable.Count(x => AppState.Downloads.Find(x.StreamUrl)?.IsDone == true);
        string label = _season == null ? "Download all" : "Download season " + _season;
        // For example, with 5 downloadable episodes of which 2 are queued, the label reads
        // "Download season 1 (3 left)". With all 5 queued and 3 done, it reads "In Downloads (3/5
        // ready)".
        SeasonDlText.Text = queued < downloadable.Count
            ? (queued == 0 ? label : $"{label} ({downloadable.Count - queued} left)")
            : ready == downloadable.Count ? "All episodes downloaded" : $"In Downloads ({ready}/{downloadable.Count} ready)";
    }

    /// <summary>Queues the current season's episodes that are not yet in Downloads.</summary>
    private async void DownloadSeason_Click(object sender, RoutedEventArgs e)
    {
        if (_series == null) return;
        var todo = SeasonEpisodes().Where(x => !string.IsNullOrEmpty(x.StreamUrl)
                                               && AppState.Downloads.Find(x.StreamUrl) == null).ToList();
        // When everything is already queued, this opens the Downloads page instead of asking.
        if (todo.Count == 0) { App.Main?.NavigateContent("downloads"); return; }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _season == null ? "Download all episodes?" : "Download season " + _season + "?",
            Content = $"{todo.Count} episode{(todo.Count == 1 ? "" : "s")} will download one after another.",
            PrimaryButtonText = "Download",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancelling the dialog or the folder picker returns before anything is queued.
        if (await Dialogs.ShowAsync(confirm) != ContentDialogResult.Primary) return;
        if (!await DownloadUi.ChooseFolderAsync(XamlRoot, false)) return;

        // Queued in list order, which is the order the dialog says they download in.
        foreach (var ep in todo)
            AppState.Downloads.AddEpisode(ep, _series.SeriesId, _series.Name, _series.Cover);
        RefreshEpisodes();
    }

    private async void DownloadEpisode_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must carry its Episode, as set by the item template.
        if (_series == null || sender is not FrameworkElement { Tag: Episode ep }
            || string.IsNullOrEmpty(ep.StreamUrl)) return;
        var existing = AppState.Downloads.Find(ep.StreamUrl);
        // Already saved → play it straight from disk.
        if (existing?.State == DlState.Done) { DownloadUi.Play(existing); return; }
        // In flight → jump to the Downloads manager rather than restarting it.
        if (existing != null) { App.Main?.NavigateContent("downloads"); return; }

        if (!await DownloadUi.ChooseFolderAsync(XamlRoot, false)) return;
        AppState.Downloads.AddEpisode(ep, _series.SeriesId, _series.Name, _series.Cover);
        RefreshEpisodes();
    }

    private void RefreshEpisodes()
    {
        var src = EpisodeList.ItemsSource;
        // Clearing and reassigning the same source makes the list rebuild its items, so each row
        // shows its new download state.
        EpisodeList.ItemsSource = null;
        EpisodeList.ItemsSource = src;
        UpdateSeasonDownload();
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        if (_series == null) return;
        // Toggle adds or removes the entry, and the icon is then read back from the store.
        FavoritesStore.Toggle("series", _series.Name, FavKey, _series.Cover);
        UpdateFavIcon();
    }

    private void UpdateFavIcon()
    {
        bool fav = _series != null && FavoritesStore.IsFav(FavKey);
        FavIcon.Glyph = fav ? "\uE735" : "\uE734";
        // Amber when the series is a favourite, otherwise the theme's primary text brush.
        FavIcon.Foreground = fav
            ? new SolidColorBrush(ColorHelper.FromArgb(255, 255, 193, 7))
            : (Brush)Application.Current.Resources["TextPrimaryBrush"];
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Without a back stack, it falls back to the series list.
        if (Frame.CanGoBack) Frame.GoBack();
        else App.Main?.NavigateContent("series");
    }
}
