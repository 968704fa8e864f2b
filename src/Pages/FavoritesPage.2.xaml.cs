/*
 * Shows the saved favorites in a grid and plays a clicked entry through the main window after
 * adding it to recents. Each removal or clear re-reads the store, so the grid and empty label
 * match it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Services;
using System.Linq;

namespace SelviLio.Pages;

public sealed partial class FavoritesPage : Page
{
    public FavoritesPage()
    {
        InitializeComponent();
        // Refreshing on every Loaded picks up store changes made while the page was away.
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var items = FavoritesStore.All();
        Grid.ItemsSource = items;
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Grid_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Entries without a URL are skipped: neither recorded nor played.
        if (e.ClickedItem is UserItem u && !string.IsNullOrEmpty(u.Url))
        {
            RecentsStore.Add(u.Type, u.Name, u.Url, u.Cover);
            App.Main?.PlayUrl(u.Url, u.Name);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The item's id is read from the clicked element's Tag.
        if ((sender as FrameworkElement)?.Tag is string id && !string.IsNullOrEmpty(id))
        {
            FavoritesStore.Remove(id);
            Refresh();
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        FavoritesStore.Clear();
        Refresh();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
