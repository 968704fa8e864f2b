/*
 * Shows movies by category, with rating chips, an adult lock, search, and keyboard moves between
 * the chips and the grid. LoadAsync fetches categories and items and puts an "all" entry first. It
 * then picks a selection: a category requested through AppState first, otherwise the previous one,
 * otherwise "All", and it re-applies any search. Selecting a category fills the grid through
 * CategoryList_SelectionChanged, and every list bound to the grid goes through Sort, which applies
 * the chip filter and sort key and caps the count. Chip changes re-run the selection handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Models;
using SelviLio.Services;
using Windows.System;

namespace SelviLio.Pages
{
    public sealed partial class MoviesPage : Page
    {
        private const int Cap = 4000;

        private List<VodItem> _all = new List<VodItem>();
        /// <summary>
        /// Passed to AdultLock.Hide together with the items whenever "All" or search results are
        /// listed.
        /// </summary>
        private List<XtreamCategory> _cats = new List<XtreamCategory>();

        public MoviesPage()
        {
            InitializeComponent();

            Chips.IsSeries = false;
            Chips.Changed += () => CategoryList_SelectionChanged(this, null);
            Chips.DownPressed += () =>
            {
                // ContainerFromIndex returns null when the grid is empty or item 0 has no
                // container yet, and then focus stays on the chips.
                if (Grid.ContainerFromIndex(0) is GridViewItem first)
                {
                    first.Focus(FocusState.Keyboard);
                }
            };

            Grid.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Up || e.OriginalSource is not GridViewItem item)
                {
                    return;
                }

                int index = Grid.IndexFromContainer(item);
                // The first perRow indexes count as the top row. For example, an ActualWidth of
                // 810 gives 810 / 162 = 5, so Up on indexes 0 to 4 moves focus to the chips.
                // Math.Max keeps a narrow or unmeasured grid at one per row.
                int perRow = Math.Max(1, (int)(Grid.ActualWidth / 162d));
                if (index >= 0 && index < perRow)
                {
                    Chips.FocusFirst();
                    // Marking the key handled stops the grid's own Up handling from running after
                    // focus has already moved.
                    e.Handled = true;
                }
            };

            Loaded += async (_, _) =>
            {
                AppState.Catalog.Changed += OnCatalogChanged;
                await LoadAsync();
            };
            Unloaded += (_, _) => AppState.Catalog.Changed -= OnCatalogChanged;
        }

        private void OnCatalogChanged()
        {
            DispatcherQueue.TryEnqueue(async () => await LoadAsync(true));
        }

        private async Task LoadAsync(bool keepSelection = false)
        {
            var provider = AppState.Provider;
            if (provider == null)
            {
                return;
            }

            string prevId = (CategoryList.SelectedItem as XtreamCategory)?.CategoryId;
            Loading.IsActive = _all.Count == 0;
            try
            {
                var (categories, items) = await AppState.Catalog.GetMoviesAsync(provider, false);
                _all = items;

                var list = new List<XtreamCategory>
                {
                    new XtreamCategory { CategoryId = "all", CategoryName = $"All ({_all.Count})" }
                };
                _cats = categories;
                list.AddRange(categories);
                CategoryList.ItemsSource = list;

                // A category requested through AppState wins over keepSelection. Only a negative
                // return means there is none.
                int opened = AppState.TakeOpenCategory(list);
                int index = opened >= 0
                    ? opened
                    : keepSelection && prevId != null ? list.FindIndex(c => c.CategoryId == prevId) : 0;
                // Setting SelectedIndex raises SelectionChanged, which fills the grid. A -1 from
                // FindIndex falls back to "All".
                CategoryList.SelectedIndex = index < 0 ? 0 : index;
                if (opened >= 0)
                {
                    CategoryList.ScrollIntoView(CategoryList.SelectedItem);
                }

                // The selection just showed its category; a search in the box stays on screen.
                if (!string.IsNullOrWhiteSpace(SearchBox.Text))
                {
                    SearchBox_TextChanged(this, null);
                }
            }
            finally
            {
                Loading.IsActive = false;
            }
        }

        private List<VodItem> Sort(IEnumerable<VodItem> source)
        {
            // The chip rating filter runs before sorting and Take, so Cap counts only the items
            // that pass.
            return Sorter.Apply(
                    source.Where(m => Chips.Passes(m.Rating)),
                    Chips.SortKey,
                    m => m.Name,
                    m => m.StreamId,
                    m => m.Rating)
                .Take(Cap)
                .ToList();
        }

        private async void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryList.SelectedItem is not XtreamCategory cat)
            {
                return;
            }

            // Only categories that IsAdult flags need the lock. If RequireAsync returns false, the
            // grid is cleared rather than left showing the previous category.
            bool blocked = AdultLock.IsAdult(cat.CategoryName);
            if (blocked)
            {
                blocked = !await AdultLock.RequireAsync(XamlRoot);
            }
            if (blocked)
            {
                Grid.ItemsSource = null;
                return;
            }

            IEnumerable<VodItem> items = cat.CategoryId == "all"
                ? AdultLock.Hide(_all, _cats, m => m.CategoryId)
                : _all.Where(m => m.CategoryId == cat.CategoryId);

            // When the loaded list holds nothing for a real category, the items for that one
            // category are fetched separately.
            if (cat.CategoryId != "all" && !items.Any())
            {
                var provider = AppState.Provider;
                if (provider != null)
                {
                    items = await AppState.Catalog.MovieCategoryAsync(provider, cat.CategoryId ?? "");
                    // This handler is async void, so another category may have been selected while
                    // the fetch ran. Results for the old selection are dropped rather than written
                    // over the grid.
                    if (CategoryList.SelectedItem != cat)
                    {
                        return;
                    }
                }
            }

            Grid.ItemsSource = Sort(items);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A non-empty query searches all movies, with AdultLock.Hide applied, whatever
            // category is selected. An empty query rebuilds the selected category's view.
            string q = SearchBox.Text?.Trim() ?? "";
            if (q.Length == 0)
            {
                CategoryList_SelectionChanged(this, null);
                return;
            }

            Grid.ItemsSource = Sort(AdultLock.Hide(_all, _cats, m => m.CategoryId)
                .Where(m => m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }

        private void Tab_Live(object sender, RoutedEventArgs e)
        {
            App.Main?.NavigateContent("live");
        }

        private void Tab_Series(object sender, RoutedEventArgs e)
        {
            App.Main?.NavigateContent("series");
        }

        private void Grid_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is VodItem item)
            {
                // The clicked VodItem is passed as the navigation parameter to VodDetailPage.
                Frame.Navigate(typeof(VodDetailPage), item);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            App.Main?.GoBack();
        }
    }
}
