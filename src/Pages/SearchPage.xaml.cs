/*
 * Builds fuzzy-search lists of the current provider's channels, movies, series and categories each
 * time the page loads, filtering them through AdultLock. It then reruns a search on every typed
 * change, every submitted query and every dictated phrase. PrepareAsync fills a Catalogue, Find
 * turns a query into titled SearchSection rows plus a separate movie list, and Run rebuilds the
 * visual rows and the empty message from that result. Clicking a hit plays a channel, opens a
 * detail page, or hands a category id to another section through AppState before navigating there.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Controls;
using SelviLio.Models;
using SelviLio.Services;
using Windows.Media.SpeechRecognition;
using Windows.System;

using Windows.UI;
using Microsoft.UI.Xaml.Media;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace SelviLio.Pages
{
    /// <summary>
    /// Search everywhere: the current playlist's live channels, movies, series and the categories of
    /// all three, by FuzzySearch, as the user types or speaks. A hit opens where it lives.
    /// </summary>
    public sealed partial class SearchPage : Page
    {
        // Per-kind limit on the hits shown.
        private const int Cap = 60;

        /// <summary>
        /// Stays null until Loaded finishes PrepareAsync, and Run returns early while it is null.
        /// </summary>
        private Catalogue? _lists;

        /// <summary>The lists a search runs over, prepared once per visit.</summary>
        internal sealed class Catalogue
        {
            /// <summary>
            /// Each list is FuzzySearch.Prepare output keyed on the item's name (Categories on the
            /// hit Title); they start empty so a catalogue built without a provider searches to
            /// nothing.
            /// </summary>
            public List<FuzzySearch.Entry<Channel>> Channels = new();
            public List<FuzzySearch.Entry<VodItem>> Movies = new();
            public List<FuzzySearch.Entry<SeriesItem>> Series = new();
            public List<FuzzySearch.Entry<SearchHit>> Categories = new();
        }

        public SearchPage()
        {
            InitializeComponent();
            // Loaded rebuilds the catalogue from whatever AppState.Provider is at that moment, and
            // the trailing Run(Box.Text) picks up text typed while the lists were being prepared.
            Loaded += async (_, _) => { _lists = await PrepareAsync(AppState.Provider); Run(Box.Text); };
        }

        /// <summary>
        /// The provider's catalogue (none without a playlist), adult categories and their titles
        /// left out while the lock is on.
        /// </summary>
        internal static async Task<Catalogue> PrepareAsync(Provider? p)
        {
            var lists = new Catalogue();
            // With no provider the empty Catalogue comes back, and Run then shows the no-playlist
            // message.
            if (p == null) return lists;
            // The three catalogue loads are awaited one after another, not concurrently.
            var (liveCats, channels) = await AppState.Catalog.GetLiveAsync(p);
            var (vodCats, movies) = await AppState.Catalog.GetMoviesAsync(p);
            var (serCats, series) = await AppState.Catalog.GetSeriesAsync(p);
            // A category hit names the section it opens.
            IEnumerable<SearchHit> Cats(List<XtreamCategory> cats, string target, string badge) =>
                AdultLock.Hide(cats, cats, c => c.CategoryId).Select(c => new SearchHit
                    { Kind = "category", Badge = badge, Title = c.CategoryName, Target = target, CategoryId = c.CategoryId });
            // Each kind's own category list goes to Hide so that items in hidden categories are
            // dropped; the selector supplies each item's category id.
            lists.Channels = FuzzySearch.Prepare(AdultLock.Hide(channels, liveCats, c => c.CategoryId), c => c.Name);
            lists.Movies = FuzzySearch.Prepare(AdultLock.Hide(movies, vodCats, m => m.CategoryId), m => m.Name);
            lists.Series = FuzzySearch.Prepare(AdultLock.Hide(series, serCats, s => s.CategoryId), s => s.Name);
            // Live, movie and series categories are merged into one list, so a single query ranks
            // them together under one Cap.
            lists.Categories = FuzzySearch.Prepare(Cats(liveCats, "live", "LIVE TV").Concat(Cats(vodCats, "movies", "MOVIES"))
                .Concat(Cats(serCats, "series", "SERIES")), h => h.Title);
            return lists;
        }

        /// <summary>One query: channels, series and categories as sections (only those with hits), movies apart.</summary>
        internal static (List<SearchSection> Sections, List<VodItem> Movies) Find(Catalogue lists, string query)
        {
            var sections = new List<SearchSection>();
            // Add materialises the hits once and skips empty sections, so the order is Live TV,
            // Series, Categories, with any missing section left out.
            void Add(string title, IEnumerable<SearchHit> hits)
            {
                var items = hits.ToList();
                if (items.Count > 0) sections.Add(new SearchSection { Title = title, Items = items });
            }
            // Cap is passed to each of the four searches separately, so one query yields at most
            // 60 channels, 60 series, 60 categories and 60 movies.
            Add("Live TV", FuzzySearch.Search(lists.Channels, query, Cap).Select(c => new SearchHit
                { Kind = "live", Badge = "LIVE", Title = c.Name, Logo = c.Logo, Url = c.StreamUrl }));
            Add("Series", FuzzySearch.Search(lists.Series, query, Cap).Select(s => new SearchHit
                { Kind = "series", Badge = "SERIES", Title = s.Name, Logo = s.Cover, Series = s }));
            Add("Categories", FuzzySearch.Search(lists.Categories, query, Cap));
            // Movies stay as VodItem objects for MovieGrid rather than becoming SearchHit objects,
            // so MovieGrid_ItemClick receives the item itself.
            return (sections, FuzzySearch.Search(lists.Movies, query, Cap));
        }

        private void Run(string query)
        {
            // Typing before the lists are ready: Loaded searches the box's text once they are.
            if (_lists == null) return;
            // A null query becomes empty, and surrounding spaces are trimmed, so "  tv " searches
            // as "tv".
            query = (query ?? "").Trim();
            var (sections, movies) = Find(_lists, query);
            // Every run discards the previous rows along with their handlers and builds fresh
            // GridViews, each subscribed once to Hit_ItemClick.
            Sections.Children.Clear();
            foreach (var s in sections)
            {
                Sections.Children.Add(new TextBlock { Text = s.Title, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                var row = new GridView { ItemsSource = s.Items, ItemTemplate = (DataTemplate)Resources["HitTemplate"],
                                         SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
                row.ItemClick += Hit_ItemClick;
                Sections.Children.Add(row);
            }
            MovieGrid.ItemsSource = movies;
            MovieGrid.Visibility = movies.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The no-playlist message wins; a blank query with no hits shows neither message, only
            // a non-empty one gets "Nothing matches".
            if (AppState.Provider == null) ShowEmpty("No playlist yet: add one under Playlists to search it.");
            else if (query.Length > 0 && sections.Count == 0 && movies.Count == 0) ShowEmpty($"Nothing matches “{query}”.");
            else Empty.Visibility = Visibility.Collapsed;
        }

        private void ShowEmpty(string text)
        {
            Empty.Text = text;
            Empty.Visibility = Visibility.Visible;
        }

        private void Box_QueryChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only keyboard input reruns the search here; text set in code, as Voice_Click does,
            // is searched by its own explicit Run call.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) Run(sender.Text);
        }

        private void Box_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) => Run(args.QueryText);

        /// <summary>Windows speech recognition (dictation) takes one phrase and searches it.</summary>
        private async void Voice_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole recognition so clicks cannot start overlapping recognizers;
            // finally re-enables it on every path.
            VoiceBtn.IsEnabled = false;
            try
            {
                using var recognizer = new SpeechRecognizer();
                var compiled = await recognizer.CompileConstraintsAsync();
                // If compiling the constraints fails, heard stays null and the unavailable message
                // is shown; a successful but empty phrase changes nothing.
                var heard = compiled.Status == SpeechRecognitionResultStatus.Success ? await recognizer.RecognizeAsync() : null;
                if (heard == null || heard.Status != SpeechRecognitionResultStatus.Success)
                    ShowEmpty("Voice search is not available: no microphone, or speech recognition is off in Windows privacy settings.");
                else if (heard.Text.Length > 0) { Box.Text = heard.Text; Run(heard.Text); }
            }
            catch (Exception)
            {
                // No microphone, or the speech privacy setting is off.
                ShowEmpty("Voice search is not available: no microphone, or speech recognition is off in Windows privacy settings.");
            }
            finally { VoiceBtn.IsEnabled = true; }
        }

        private void Hit_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Only SearchHit rows arrive here; movie tiles go through MovieGrid_ItemClick.
            if (e.ClickedItem is not SearchHit hit) return;
            if (hit.Kind == "live")
            {
                // As the live screen plays a channel.
                RecentsStore.Add("live", hit.Title, hit.Url, hit.Logo);
                // The raw URL is stored as the last channel; ResolveStreamUrl is applied only to
                // the URL handed to PlayUrl.
                SettingsStore.Current.LastChannelUrl = hit.Url;
                SettingsStore.Current.LastChannelName = hit.Title;
                SettingsStore.Save();
                App.Main?.PlayUrl(SettingsStore.ResolveStreamUrl(hit.Url), hit.Title);
            }
            else if (hit.Kind == "series") Frame.Navigate(typeof(SeriesDetailPage), hit.Series);
            else if (hit.Kind == "category")
            {
                // The section's page picks it up with AppState.TakeOpenCategory.
                AppState.OpenCategoryId = hit.CategoryId;
                // OpenCategoryId is set before navigating so the target section finds it when it
                // opens.
                App.Main?.NavigateContent(hit.Target);
            }
        }

        private void MovieGrid_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is VodItem item) Frame.Navigate(typeof(VodDetailPage), item);
        }

        private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
    }

    /// <summary>
    /// Row model for the hit template; Kind decides which fields are filled: live hits set Url and
    /// Logo, series hits set Series and Logo, category hits set Target and CategoryId.
    /// </summary>
    public sealed class SearchHit
    {
        public string Logo { get; set; }
        public string Url { get; set; }
        public SeriesItem Series { get; set; }
        public VodItem Movie { get; set; }
        public string CategoryId { get; set; }
        public string Target { get; set; }

        public string Title { get; set; } = "";
        public string Badge { get; set; } = "";
        public string Kind { get; set; } = "";

        public ImageSource PosterImage => SafeImage.From(Logo);
        /// <summary>
        /// The movie's rating is used first and the series rating second; RatingVis shows the badge
        /// only when Ratings.Badge returns non-empty text.
        /// </summary>
        public string RatingText => Ratings.Badge(Movie?.Rating ?? Series?.Rating);
        public Visibility RatingVis => RatingText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// AdvancedUi is read on every access, so the fallback follows the current setting instead
        /// of the one in force when the hit was built.
        /// </summary>
        public Brush Fallback => SettingsStore.Current.AdvancedUi ? Services.Glass.TitleGradient(Title, 1d) : (Brush)Application.Current.Resources["CardBrush"];
        // The type badge is coloured per kind.
        public Brush BadgeBrush
        {
            get
            {
                // Kinds not listed fall to the last colour, and each read allocates a new
                // SolidColorBrush.
                Color c = Kind switch
                {
                    "live" => ColorHelper.FromArgb(255, 229, 72, 77),
                    "movie" => ColorHelper.FromArgb(255, 59, 130, 246),
                    "series" => ColorHelper.FromArgb(255, 139, 92, 246),
                    "category" => ColorHelper.FromArgb(255, 245, 158, 11),
                    _ => ColorHelper.FromArgb(255, 68, 214, 255),
                };
                return new SolidColorBrush(c);
            }
        }
    }

    /// <summary>
    /// One titled GridView row in Run, holding only the hits Find kept for that kind.
    /// </summary>
    public sealed class SearchSection {
        public string Title { get; set; } = "";
        public System.Collections.Generic.List<SearchHit> Items { get; set; } = new();
    }
}
