/*
 * Shows saved favourites in a grid, loading them from FavoritesStore through AdultLock on load and
 * after each removal or clear. Reordering, by drag or by the earlier/later buttons, changes the
 * observable collection, whose change handler writes the URL order back to the store. A click
 * routes by type: live channels are stored in settings and opened in the live view, "series:"
 * entries open the show page, and the rest are added to recents and played.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelviLio.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Pages;

public sealed partial class FavoritesPage : Page
{
    /// <summary>
    /// Replaced on every refresh, so the change handler has to be moved to each new instance.
    /// </summary>
    ObservableCollection<UserItem> _items = new();
    public FavoritesPage()
    {
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    int _refreshes;
    async void Refresh()
    {
        // Only the latest refresh fills the grid, so an earlier one that finishes last can't bring
        // back removed favourites.
        int n = ++_refreshes;
        var list = await AdultLock.HideSavedAsync(FavoritesStore.All());
        if (n != _refreshes) return;
        // Filling the new collection through its constructor raises no change events, so loading
        // never saves an order.
        _items.CollectionChanged -= Items_Changed;
        _items = new ObservableCollection<UserItem>(list);
        _items.CollectionChanged += Items_Changed;
        Grid.ItemsSource = _items;
        Empty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Any order change (drag) persists straight away.
    private void Items_Changed(object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A drag reorder arrives as a remove then an add, which is why Add counts; Move comes from
        // MoveBy, and a bare remove saves nothing.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
            || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
            FavoritesStore.SaveOrder(_items.Select(i => i.Url));
    }

    // Accessibility aids to the drag order: nudge an item earlier/later so a
    // deliberate order is possible without drag-and-drop.
    private void MoveEarlier_Click(object sender, RoutedEventArgs e) => MoveBy(sender, -1);
    private void MoveLater_Click(object sender, RoutedEventArgs e) => MoveBy(sender, 1);

    private void MoveBy(object sender, int delta)
    {
        // The buttons carry the item URL in Tag.
        if (!((sender as FrameworkElement)?.Tag is string url)) return;
        var items = _items.ToList();
        int from = items.FindIndex(x => x.Url == url);
        int to = from + delta;
        // Moving the first item earlier gives from 0 and to -1, so it is ignored; an unknown URL
        // gives from -1.
        if (from < 0 || to < 0 || to >= _items.Count) return;
        _items.Move(from, to);
    }

    private async void Grid_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (!(e.ClickedItem is UserItem it) || string.IsNullOrEmpty(it.Url)) return;
        if (it.Type == "live") { SettingsStore.Current.LastChannelUrl = it.Url; SettingsStore.Current.LastChannelName = it.Name; SettingsStore.Save(); App.Main?.NavigateContent("live"); return; }
        if (it.Type == "series" && it.Url.StartsWith("series:"))
        {
            // "series:" is 7 characters long, so "series:42" yields id 42.
            if (!int.TryParse(it.Url.Substring(7), out var sid)) return;
            // Open the show page so the saved episode can be picked; the full record
            // comes from the catalogue when it is available.
            Models.SeriesItem show = null;
            var prov = AppState.Provider;
            // Catalogue errors are swallowed, and navigation falls back to a minimal record built
            // from the favourite.
            if (prov != null) { try { var r = await AppState.Catalog.GetSeriesAsync(prov, false); show = r.Items.FirstOrDefault(x => x.SeriesId == sid); } catch { } }
            Frame.Navigate(typeof(SeriesDetailPage), show ?? new Models.SeriesItem { SeriesId = sid, Name = it.Name, Cover = it.Cover });
            return;
        }
        RecentsStore.Add(it.Type, it.Name, it.Url, it.Cover, it.SeriesId);
        if (it.Type == "series") App.Main?.PlaySavedEpisode(it); else App.Main?.PlayUrl(it.Url, it.Name);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string url && !string.IsNullOrEmpty(url))
        { FavoritesStore.Remove(url); Refresh(); }
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { FavoritesStore.Clear(); Refresh(); }
    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
