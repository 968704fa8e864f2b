/*
 * Shows the movie catalog as a category list beside a grid. LoadAsync fetches categories and items
 * from AppState.Catalog, puts an "all" entry first and picks a selection, which then fills the
 * grid through CategoryList_SelectionChanged. Search text and the saved sort order both go through
 * Sort, which caps the result. The page listens for catalog changes only while it is loaded, and
 * on a change it reloads and keeps the current category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class MoviesPage : Page
{
    /// <summary>
    /// Upper bound on the items given to the grid after sorting, so anything past the first 4000 in
    /// sort order is not shown.
    /// </summary>
    private const int Cap = 4000;
    private List<VodItem> _all = new();

    public MoviesPage()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops a page the user has left from
        // reloading on catalog changes.
        Loaded += async (_, _) => { AppState.Catalog.Changed += OnCatalogChanged; await LoadAsync(); };
        Unloaded += (_, _) => AppState.Catalog.Changed -= OnCatalogChanged;
    }

    private void OnCatalogChanged()
    {
        // The reload is queued on the page's DispatcherQueue, so controls are touched on the UI
        // thread whatever thread raises Changed.
        DispatcherQueue.TryEnqueue(async () => await LoadAsync(keepSelection: true));
    }

    private async System.Threading.Tasks.Task LoadAsync(bool keepSelection = false)
    {
        var p = AppState.Provider; if (p is null) return;
        var prevId = (CategoryList.SelectedItem as XtreamCategory)?.CategoryId;
        // The spinner shows only on the first load, so later reloads keep the current items on
        // screen while they fetch.
        Loading.IsActive = _all.Count == 0;
        try
        {
            var (cats, items) = await AppState.Catalog.GetMoviesAsync(p, false);
            _all = items;
            var list = new List<XtreamCategory> { new() { CategoryId = "all", CategoryName = $"All ({_all.Count})" } };
            list.AddRange(cats);
            CategoryList.ItemsSource = list;
            // If the previous category no longer exists, FindIndex gives -1 and the next line
            // falls back to index 0, the "All" entry.
            var idx = keepSelection && prevId is not null ? list.FindIndex(c => c.CategoryId == prevId) : 0;
            CategoryList.SelectedIndex = idx < 0 ? 0 : idx;
        }
        finally { Loading.IsActive = false; }
    }

    private List<VodItem> Sort(IEnumerable<VodItem> s) =>
        Sorter.Apply(s, SettingsStore.Current.SortMovies,
                     x => x.Name, x => x.StreamId, x => x.Rating)
              .Take(Cap).ToList();

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is not XtreamCategory cat) return;
        // "all" is a made-up entry added in LoadAsync, so it matches every item rather than a real
        // CategoryId.
        var src = cat.CategoryId == "all" ? _all : _all.Where(m => m.CategoryId == cat.CategoryId);
        Grid.ItemsSource = Sort(src);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = SearchBox.Text?.Trim() ?? "";
        // An empty query restores the selected category's view, and the handler ignores its
        // arguments. A non-empty query searches every movie, whatever category is selected.
        if (q.Length == 0) { CategoryList_SelectionChanged(this, null!); return; }
        Grid.ItemsSource = Sort(_all.Where(m => m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    private async void OrderBy_Click(object sender, RoutedEventArgs e)
    {
        var key = await OrderByDialog.ShowAsync(XamlRoot, SettingsStore.Current.SortMovies, allowRating: true);
        if (key is null) return;
        // The key is stored before the selection handler runs again, because Sort reads it from
        // SettingsStore.
        SettingsStore.Current.SortMovies = key; SettingsStore.Save();
        CategoryList_SelectionChanged(this, null!);
    }

    private void Tab_Live(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("live");
    private void Tab_Series(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("series");

    private void Grid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is VodItem m) Frame.Navigate(typeof(VodDetailPage), m);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
