using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>
/// Live TV: the current playlist's channels by category, the selected one's now and next, and
/// playback. Arriving anew with a last channel saved (Favourites and Recents save it first), that
/// channel is selected and plays.
/// </summary>
public sealed partial class LivePage : Page
{
    private List<Channel> _all = [];
    private List<XtreamCategory> _cats = [];
    private ObservableCollection<Channel> _items = new();
    private Channel? _sel;
    private Channel? _menu;   // the row whose context menu is open
    private bool _resume;     // the last channel is still to be played
    /// <summary>
    /// Upper bound on the rows handed to the channel list.
    /// </summary>
    private const int Cap = 3000;

    public LivePage()
    {
        InitializeComponent();
        SortCombo.SelectedIndex = SettingsStore.Current.SortLive == "name" ? 1 : 0;
        Loaded += async (_, _) => await LoadAsync();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Back from the player is no new arrival: the channel would start again.
        _resume = e.NavigationMode == NavigationMode.New;
    }

    /// <summary>
    /// The channels category <paramref name="categoryId"/> ("all" for every one) shows, in order:
    /// the saved drag order (ChannelOrderStore) first, the rest by SortLive ("name" A-Z, "added" the
    /// provider's order). Hidden channels and, while the adult lock is on, adult categories' channels
    /// are left out.
    /// </summary>
    internal static List<Channel> Order(IEnumerable<Channel> all, IEnumerable<XtreamCategory> cats, string categoryId)
    {
        var hidden = HiddenStore.Current();
        var saved = ChannelOrderStore.CurrentMap();
        var shown = AdultLock.Hide(all, cats, c => c.CategoryId)
            .Where(c => (categoryId == "all" || c.CategoryId == categoryId) && !hidden.Contains(c.StreamId));
        return Sorter.Apply(shown, SettingsStore.Current.SortLive == "name" ? "az" : "added", c => c.Name, c => c.StreamId, null)
            .OrderBy(c => saved.TryGetValue(c.StreamId, out var i) ? i : int.MaxValue).ToList();
    }

    private async Task LoadAsync()
    {
        var p = AppState.Provider;
        // Without a portal URL the page only shows a hint, and the category box stays empty.
        if (p == null || string.IsNullOrEmpty(p.PortalUrl))
        {
            ChannelTitle.Text = "Live TV needs an Xtream playlist.";
            return;
        }
        Loading.IsActive = true;
        try { (_cats, _all) = await AppState.Catalog.GetLiveAsync(p, false); }
        finally { Loading.IsActive = false; }
        // A synthetic "all" entry sits at index 0 and shows the total channel count.
        var cl = new List<XtreamCategory> { new() { CategoryId = "all", CategoryName = $"All ({_all.Count})" } };
        cl.AddRange(_cats);
        CategoryCombo.ItemsSource = cl;
        CategoryCombo.DisplayMemberPath = "CategoryName";
        // A category opened from search wins; setting the index fills the list through
        // Category_Changed.
        int opened = AppState.TakeOpenCategory(cl);
        CategoryCombo.SelectedIndex = opened < 0 ? 0 : opened;
    }

    private async void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryCombo.SelectedItem is not XtreamCategory cat) return;
        // When the unlock is refused, the list is emptied so the previous category stays hidden.
        if (AdultLock.IsAdult(cat.CategoryName) && !await AdultLock.RequireAsync(XamlRoot)) { Fill([]); return; }
        Fill(Order(_all, _cats, cat.CategoryId));
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = SearchBox.Text?.Trim() ?? "";
        // An empty query restores the current category's list. Category_Changed never reads e.
        if (q.Length == 0) { Category_Changed(this, null!); return; }
        // Search covers every channel and ignores the chosen category.
        Fill(Order(_all, _cats, "all").Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    private void Sort_Changed(object sender, SelectionChangedEventArgs e)
    {
        var key = SortCombo.SelectedIndex == 1 ? "name" : "added";
        if (key == SettingsStore.Current.SortLive) return;
        SettingsStore.Current.SortLive = key;
        SettingsStore.Save();
        Search_TextChanged(this, null!);
    }

    // Shows the rows; on a new arrival the last channel among them is selected and plays.
    private void Fill(List<Channel> channels)
    {
        // The new collection is filled without raising events, so loading never saves an order.
        _items.CollectionChanged -= Items_Changed;
        _items = new ObservableCollection<Channel>(channels.Take(Cap));
        _items.CollectionChanged += Items_Changed;
        ChannelList.ItemsSource = _items;
        if (!_resume) return;
        _resume = false;
        var url = SettingsStore.Current.LastChannelUrl;
        if (_items.FirstOrDefault(c => url != null && c.StreamUrl == url) is not { } last) return;
        ChannelList.SelectedItem = last;
        ChannelList.ScrollIntoView(last);
        Play(last);
    }

    // A drag reorder arrives as a Remove followed by an Add: the rows shown take the front of the
    // saved order, the other saved channels keep theirs behind them.
    private void Items_Changed(object? s, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is not (NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Move)) return;
        var shown = _items.Select(c => c.StreamId).ToList();
        var set = shown.ToHashSet();
        ChannelOrderStore.Save(shown.Concat(ChannelOrderStore.CurrentMap()
            .OrderBy(kv => kv.Value).Select(kv => kv.Key).Where(id => !set.Contains(id))));
    }

    private async void Channel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is not Channel ch || AppState.Provider is not { } p) return;
        _sel = ch;
        ChannelTitle.Text = ch.Name;
        NowText.Text = NextText.Text = "";
        var epg = await AppState.Api.GetShortEpgAsync(p, ch.StreamId, 2);
        // A slow reply for a channel no longer selected is dropped.
        if (!ReferenceEquals(_sel, ch)) return;
        NowText.Text = epg.Count > 0 ? "Now: " + epg[0].Display : "No guide data for this channel.";
        NextText.Text = epg.Count > 1 ? "Next: " + epg[1].Display : "";
    }

    private void Channel_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Channel ch) Play(ch);
    }

    private static void Play(Channel ch)
    {
        SettingsStore.Current.LastChannelUrl = ch.StreamUrl;
        SettingsStore.Current.LastChannelName = ch.Name;
        SettingsStore.Save();
        RecentsStore.Add("live", ch.Name, ch.StreamUrl, ch.Logo);
        App.Main?.PlayUrl(SettingsStore.ResolveStreamUrl(ch.StreamUrl), ch.Name);
    }

    private void RowMenu_Opening(object sender, object e)
    {
        var menu = (MenuFlyout)sender;
        _menu = (menu.Target as FrameworkElement)?.DataContext as Channel;
        if (_menu != null && menu.Items[0] is ToggleMenuFlyoutItem fav) fav.IsChecked = FavoritesStore.IsFav(_menu.StreamUrl);
    }

    private void Fav_Click(object sender, RoutedEventArgs e)
    {
        if (_menu != null) FavoritesStore.Toggle("live", _menu.Name, _menu.StreamUrl, _menu.Logo);
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        if (_menu == null) return;
        HiddenStore.Hide(_menu.StreamId);
        _items.Remove(_menu);
    }

    private void Recordings_Click(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("recordings");

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
