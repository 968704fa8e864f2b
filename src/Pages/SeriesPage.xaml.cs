/*
 * Shows a browsable grid of series from the shared catalog, narrowed by category or by a name
 * search, then by the rating chips, then sorted and capped. LoadAsync fetches categories and
 * items, puts a synthetic "all" entry first and restores a selection; changing the selection or
 * the search text rebuilds the grid source from the cached _all list. Up from the first grid row
 * moves focus to the chips, and Down from the chips moves it to the first tile. The page listens
 * for catalog changes only between Loaded and Unloaded.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Controls;
using SelviLio.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelviLio.Models;

namespace SelviLio.Pages;

/// <summary>
/// Series catalogue — Xtream get_series categories + items, with search.
/// </summary>
public sealed partial class SeriesPage : Page
{
    /// <summary>
    /// Applied after filtering and sorting, so the grid holds the first 4000 items in the chosen
    /// sort order.
    /// </summary>
    const int Cap = 4000;
    List<SeriesItem> _all = new();
    List<XtreamCategory> _cats = new();

    public SeriesPage()
    {
        InitializeComponent();
        Chips.IsSeries = true;
        // The handler never reads its event args, so passing null is enough to rebuild the grid
        // with the new chip filter or sort.
        Chips.Changed        += () => CategoryList_SelectionChanged(this, null);
        Chips.DownPressed    += () =>
        {
            if (Grid.ContainerFromIndex(0) is GridViewItem c) c.Focus(FocusState.Programmatic);
        };
        Grid.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Up) return;
            if (e.OriginalSource is not GridViewItem c) return;
            int i = Grid.IndexFromContainer(c);
            // Estimates how many tiles fit in the first row at 162 pixels each: a width of 810
            // gives indices 0 to 4, and a narrow grid still counts one tile.
            if (i >= 0 && i < Math.Max(1, (int)(Grid.ActualWidth / 162)))
            { Chips.FocusFirst(); e.Handled = true; }
        };
        Loaded  += async (_, _) => { AppState.Catalog.Changed += OnCatalogChanged; await LoadAsync(); };
        Unloaded += (_, _) => AppState.Catalog.Changed -= OnCatalogChanged;
    }

    // Background refresh of the bulk series list — keep the user's place instead
    // of snapping back to All.
    void OnCatalogChanged() => DispatcherQueue.TryEnqueue(async () => await LoadAsync(true));

    async Task LoadAsync(bool keepSelection = false)
    {
        var p = AppState.Provider; if (p is null) return;
        string? prevId = (CategoryList.SelectedItem as XtreamCategory)?.CategoryId;
        // The spinner shows only before anything is cached, so background refreshes do not flash
        // it over a filled grid.
        Loading.IsActive = _all.Count == 0;
        try
        {
            var (cats, items) = await AppState.Catalog.GetSeriesAsync(p, false);
            _all = items;
            // The synthetic entry always sits at index 0, which is why 0 is the fallback selection
            // below.
            var list = new List<XtreamCategory> { new() { CategoryId = "all", CategoryName = $"All ({_all.Count})" } };
            _cats = cats;
            list.AddRange(cats);
            CategoryList.ItemsSource = list;
            int reopen = AppState.TakeOpenCategory(list);
            int keep = reopen >= 0 ? reopen
                     : keepSelection && prevId != null ? list.FindIndex(c => c.CategoryId == prevId) : 0;
            CategoryList.SelectedIndex = keep < 0 ? 0 : keep;
            if (reopen >= 0) CategoryList.ScrollIntoView(CategoryList.SelectedItem);
            // The selection just showed its category; a search in the box stays on screen.
            if (!string.IsNullOrWhiteSpace(SearchBox.Text)) SearchBox_TextChanged(this, null);
        }
        finally { Loading.IsActive = false; }
    }

    List<SeriesItem> Sort(IEnumerable<SeriesItem> s) =>
        Sorter.Apply(s.Where(x => Chips.Passes(x.Rating)), Chips.SortKey,
            x => x.Name, x => x.SeriesId, x => x.Rating).Take(Cap).ToList();

    async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is not XtreamCategory cat) return;
        if (AdultLock.IsAdult(cat.CategoryName) && !await AdultLock.RequireAsync(XamlRoot))
        { Grid.ItemsSource = null; return; }
        // Only the All view is passed through AdultLock.Hide, since a single adult category has
        // already passed the lock check above.
        var src = cat.CategoryId == "all" ? AdultLock.Hide(_all, _cats, s => s.CategoryId) : _all.Where(s => s.CategoryId == cat.CategoryId);
        Grid.ItemsSource = Sort(src);
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        string q = SearchBox.Text?.Trim() ?? "";
        // An empty query falls back to the selected category's view.
        if (q.Length == 0) { CategoryList_SelectionChanged(this, null); return; }
        // The search covers every series, whatever category is selected.
        Grid.ItemsSource = Sort(AdultLock.Hide(_all, _cats, s => s.CategoryId)
                                               .Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)));
    }

    void Tab_Live(object sender, RoutedEventArgs e)   => App.Main?.NavigateContent("live");
    void Tab_Movies(object sender, RoutedEventArgs e) => App.Main?.NavigateContent("movies");

    void Grid_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked item is handed to the detail page as its navigation parameter.
        if (e.ClickedItem is SeriesItem s) Frame.Navigate(typeof(SeriesDetailPage), s);
    }

    void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
