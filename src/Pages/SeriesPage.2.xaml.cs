using System.Linq;

namespace SelviLio.Pages {
    public sealed partial class SeriesPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private const int Cap = 4000;

        private System.Collections.Generic.List<SelviLio.Models.SeriesItem> _all = new();

        public SeriesPage()
        {
            this.InitializeComponent();
            Loaded += async (_, _) => { SelviLio.Services.AppState.Catalog.Changed += OnCatalogChanged; await LoadAsync(); };
            Unloaded += (_, _) => SelviLio.Services.AppState.Catalog.Changed -= OnCatalogChanged;
        }

        private void OnCatalogChanged() => DispatcherQueue.TryEnqueue(async () => await LoadAsync(keepSelection: true));

        private async System.Threading.Tasks.Task LoadAsync(bool keepSelection = false)
        {
            var provider = SelviLio.Services.AppState.Provider;
            if (provider == null) return;
            string prevId = (CategoryList.SelectedItem as SelviLio.Models.XtreamCategory)?.CategoryId;
            Loading.IsActive = _all.Count == 0;
            try
            {
                var (cats, items) = await SelviLio.Services.AppState.Catalog.GetSeriesAsync(provider, false);
                _all = items;
                var all = new System.Collections.Generic.List<SelviLio.Models.XtreamCategory>
                { new SelviLio.Models.XtreamCategory { CategoryId = "all", CategoryName = $"All ({_all.Count})" } };
                all.AddRange(cats);
                CategoryList.ItemsSource = all;
                int restore = keepSelection && prevId != null ? all.FindIndex(c => c.CategoryId == prevId) : 0;
                CategoryList.SelectedIndex = restore < 0 ? 0 : restore;
            }
            finally { Loading.IsActive = false; }
        }

        private System.Collections.Generic.List<SelviLio.Models.SeriesItem> Sort(System.Collections.Generic.IEnumerable<SelviLio.Models.SeriesItem> s)
            => SelviLio.Services.Sorter.Apply(s, SelviLio.Services.SettingsStore.Current.SortSeries, x => x.Name, x => x.SeriesId, x => x.Rating).Take(Cap).ToList();

        private void CategoryList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (CategoryList.SelectedItem is not SelviLio.Models.XtreamCategory cat) return;
            System.Collections.Generic.IEnumerable<SelviLio.Models.SeriesItem> src = cat.CategoryId == "all"
                ? _all : _all.Where(s => s.CategoryId == cat.CategoryId);
            Grid.ItemsSource = Sort(src);
        }

        private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            var q = SearchBox.Text?.Trim() ?? "";
            if (q.Length == 0) { CategoryList_SelectionChanged(this, null!); return; }
            Grid.ItemsSource = Sort(_all.Where(s => s.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase)));
        }

        private async void OrderBy_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var key = await SelviLio.Services.OrderByDialog.ShowAsync(XamlRoot, SelviLio.Services.SettingsStore.Current.SortSeries, true);
            if (key == null) return;
            SelviLio.Services.SettingsStore.Current.SortSeries = key;
            SelviLio.Services.SettingsStore.Save();
            CategoryList_SelectionChanged(this, null!);
        }

        private void Tab_Live(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => App.Main?.NavigateContent("live");
        private void Tab_Movies(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => App.Main?.NavigateContent("movies");

        private void Grid_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is SelviLio.Models.SeriesItem s)
                Frame.Navigate(typeof(SeriesDetailPage), s);
        }

        private void Back_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => App.Main?.GoBack();
    }
}
