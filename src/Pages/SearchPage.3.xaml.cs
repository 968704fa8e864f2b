/*
 * Searches the active provider's live channels, movies and series in memory. All three catalogs
 * are loaded once after the page loads, and the type filter offers only the kinds that have items.
 * Every query or type change re-runs Run. Run filters each kind by a case-insensitive substring
 * match, caps each section, and updates section visibility, counts and the empty note. Clicks hand
 * the item to App.Main for playback or a detail view. The page subscribes to AppState.Changed when
 * it is constructed and unsubscribes when it is navigated away from.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class SearchPage : Page
{
    /// <summary>
    /// Per-section cap, so a query matching 2000 movies shows only the first 1500.
    /// </summary>
    private const int Cap = 1500;

    private List<Channel> _tv = [];
    private List<Movie> _mo = [];
    private List<Series> _se = [];

    /// <summary>
    /// The query is kept exactly as typed and trimmed only inside Run.
    /// </summary>
    private string _q = "";
    private Category _cat = Category.All;

    public SearchPage()
    {
        InitializeComponent();
        // Paired with the removal in OnNavigatedFrom.
        AppState.Changed += OnChanged;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var p = AppState.Provider;
        // Without a provider or portal URL nothing loads, so every search returns empty.
        if (p == null || string.IsNullOrEmpty(p.PortalUrl)) return;

        Status.Text = "Loading catalog…";
        // The three catalog requests run one after another, and their category lists are
        // discarded.
        var (_, tv) = await AppState.Catalog.GetLiveAsync(p);
        var (_, mo) = await AppState.Catalog.GetMoviesAsync(p);
        var (_, se) = await AppState.Catalog.GetSeriesAsync(p);
        Status.Text = "";

        // Each item is copied into a new object holding only the fields that search and the click
        // handlers use.
        _tv = tv.Select(c => new Channel
            { Name = c.Name, LogoUrl = c.LogoUrl, StreamId = c.StreamId, StreamUrl = c.StreamUrl, CategoryId = c.CategoryId }).ToList();
        _mo = mo.Select(m => new Movie
            { Name = m.Name, Director = m.Director, Poster = m.Poster, StreamId = m.StreamId, CategoryId = m.CategoryId }).ToList();
        _se = se.Select(s => new Series
            { Name = s.Name, Director = s.Director, Poster = s.Poster, SeriesId = s.SeriesId, CategoryId = s.CategoryId }).ToList();

        // Options are built before Run so the type combo reflects the kinds that actually loaded.
        BuildOptions();
        Run();
    }

    private void Query_TextChanged(object sender, TextChangedEventArgs e)
    { _q = Q.Text ?? ""; Run(); }

    private void Cat_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The options are plain strings, so SelectedValue is read as a string. A null selection
        // means "All", and an unparsable value leaves `_cat` unchanged.
        if (Enum.TryParse<Category>((string?)TypeCombo.SelectedValue ?? "All", out var v))
        { _cat = v; Run(); }
    }

    private void BuildOptions()
    {
        // "All" is always first, and an empty kind gets no option. For example, a playlist with no
        // series offers All, Live and Movies.
        var opts = new List<string> { nameof(Category.All) };
        if (_tv.Count > 0) opts.Add(nameof(Category.Live));
        if (_mo.Count > 0) opts.Add(nameof(Category.Movies));
        if (_se.Count > 0) opts.Add(nameof(Category.Series));
        TypeCombo.ItemsSource = opts;
        TypeCombo.SelectedIndex = 0;
    }

    private void Run()
    {
        // Calls made before the page has loaded are ignored; LoadAsync calls Run once its data is
        // ready.
        if (!IsLoaded) return;
        string q = _q.Trim();
        var tv = new List<Channel>();
        var mo = new List<Movie>();
        var se = new List<Series>();
        // A blank or whitespace-only query leaves all three result lists empty, so every section
        // hides and the prompt text shows.
        if (q.Length > 0)
        {
            // Live channels are searched under All or Live, and only by name.
            if (_cat != Category.Movies && _cat != Category.Series)
                tv = _tv.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(Cap).ToList();
            // Movies match on name or director; a null director counts as an empty string. Series
            // below use the same rule.
            if (_cat != Category.Live && _cat != Category.Series)
                mo = _mo.Where(m => m.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || (m.Director ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).Take(Cap).ToList();
            if (_cat != Category.Live && _cat != Category.Movies)
                se = _se.Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || (s.Director ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).Take(Cap).ToList();
        }

        TvList.ItemsSource = tv;
        MovieList.ItemsSource = mo;
        SeriesList.ItemsSource = se;
        TvSection.Visibility = tv.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MovieSection.Visibility = mo.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SeriesSection.Visibility = se.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool any = tv.Count + mo.Count + se.Count > 0;
        EmptyNote.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        // The empty note separates "nothing typed" from "typed but no results".
        EmptyNote.Text = q.Length == 0 ? "Type to search across your playlist." : "No matches";
        TvCount.Text = tv.Count.ToString();
        MovieCount.Text = mo.Count.ToString();
        SeriesCount.Text = se.Count.ToString();
        // The loading text is kept only while nothing matches; any result clears it.
        Status.Text = any ? "" : Status.Text;
    }

    private void Channel_Click(object sender, ItemClickEventArgs e)
    {
        // Channels without a stream URL are not played.
        if (e.ClickedItem is Channel ch && !string.IsNullOrEmpty(ch.StreamUrl))
            App.Main?.PlayUrl(SettingsStore.ResolveStreamUrl(ch.StreamUrl), ch.Name);
    }

    private void Movie_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Movie m) App.Main?.ShowMovie(m);
    }

    private void Series_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Series s) App.Main?.ShowSeriesDetail(s);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    { AppState.Changed -= OnChanged; base.OnNavigatedFrom(e); }
    private void OnChanged() { }
}

public enum Category { All, Live, Movies, Series }
