/*
 * Shows a TV guide for an Xtream-style provider. When the page loads it fetches live categories
 * and channels, and lists those channels under a category filter or a name search. Picking a
 * channel loads that channel's full schedule. Clicking a programme either plays the live stream or
 * plays a catch-up URL for that time range. The page state is shared through `_all`, the loaded
 * channels, and `_sel`, the channel whose schedule is showing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class GuidePage : Page
{
    /// <summary>
    /// Every category filter and search reads this full channel list, never the list currently
    /// displayed.
    /// </summary>
    private List<Channel> _all = [];
    private List<XtreamCategory> _cats = [];
    /// <summary>
    /// Set before the schedule request is awaited. It is used to drop late responses and to target
    /// programme clicks.
    /// </summary>
    private Channel? _sel;
    /// <summary>
    /// Upper bound on rows in ChannelList; a category holding 5000 channels shows only its first
    /// 3000.
    /// </summary>
    private const int Cap = 3000;

    public GuidePage()
    {
        InitializeComponent();
        // Loading waits for Loaded so the named XAML controls exist when they are filled.
        Loaded += async (_, _) => await LoadAsync();
    }

    // Xtream-only guide: categories + live streams, schedule on demand.
    private async Task LoadAsync()
    {
        var p = AppState.Provider;
        if (p == null || string.IsNullOrEmpty(p.PortalUrl))
        {
            // Without a provider or portal URL the method stops here, and the category combo stays
            // empty.
            SchedTitle.Text = "TV Guide needs an Xtream playlist.";
            return;
        }
        (_cats, _all) = await AppState.Catalog.GetLiveAsync(p, false);
        // Synthetic first entry whose id is "all". Its label carries the total, e.g. "All (120)",
        // and Category_Changed recognises it by that id.
        var cl = new List<XtreamCategory>
        {
            new() { CategoryId = "all", CategoryName = $"All ({_all.Count})" },
        };
        cl.AddRange(_cats);
        CategoryCombo.ItemsSource = cl;
        CategoryCombo.DisplayMemberPath = "CategoryName";
        // Selecting the "All" entry lets the combo's selection-change handler fill the channel
        // list for the first time.
        CategoryCombo.SelectedIndex = 0;
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-category selection leaves the list untouched.
        if (CategoryCombo.SelectedItem is not XtreamCategory cat) return;
        IEnumerable<Channel> shown = cat.CategoryId == "all"
            ? _all
            : _all.Where(c => c.CategoryId == cat.CategoryId);
        ChannelList.ItemsSource = shown.Take(Cap).ToList();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null search box text counts as an empty query.
        var q = SearchBox.Text?.Trim() ?? "";
        // An empty query restores the current category view. Null event args are passed because
        // Category_Changed reads only the combo.
        if (q.Length == 0) { Category_Changed(this, null!); return; }
        // The search ignores the selected category and matches a case-insensitive substring of the
        // name across all channels.
        ChannelList.ItemsSource = _all
            .Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(Cap).ToList();
    }

    private async void Channel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is not Channel ch) return;
        _sel = ch;
        SchedTitle.Text = ch.Name;
        // The old schedule and the empty note are cleared while the new request is running.
        Schedule.ItemsSource = null;
        SchedEmpty.Visibility = Visibility.Collapsed;
        Loading.IsActive = true;
        try
        {
            var p = AppState.Provider;
            var epg = await AppState.Api.GetFullEpgAsync(p, ch.StreamId);
            // If another channel was picked during the await, this response is discarded; the
            // finally block still stops the spinner.
            if (!ReferenceEquals(_sel, ch)) return;
            Schedule.ItemsSource = epg;
            // The empty note appears only when the request returns zero items.
            SchedEmpty.Visibility = epg.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { Loading.IsActive = false; }
    }

    private void Program_Click(object sender, ItemClickEventArgs e)
    {
        // Clicks are ignored until a channel has been selected.
        if (e.ClickedItem is not EpgItem it || _sel == null) return;
        var p = AppState.Provider;
        // The current programme plays the live stream, a programme with catch-up plays a timeshift
        // URL, and any other programme does nothing.
        if (it.IsNow)
        {
            if (!string.IsNullOrEmpty(_sel.StreamUrl))
                App.Main?.PlayUrl(SettingsStore.ResolveStreamUrl(_sel.StreamUrl),
                    _sel.Name + " — " + it.Title);
        }
        else if (it.CanCatchup)
        {
            // A timeshift URL needs both start and stop times.
            if (it.Start is DateTimeOffset s && it.Stop is DateTimeOffset en)
            {
                // If no URL can be built, nothing plays.
                var u = FentelinApi.TimeshiftUrl(p!, _sel.StreamId, s, en);
                if (u != null) App.Main?.PlayUrl(u, _sel.Name + " — " + it.Title + " (Catch-up)");
            }
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
