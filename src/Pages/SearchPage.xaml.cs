using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Controls;
using SelviLio.Localization;
using SelviLio.Models;
using SelviLio.Services;
using Windows.System;

using Windows.UI;
using Microsoft.UI.Xaml.Media;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace SelviLio.Pages
{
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

        // The type badge is coloured per kind.
        public ImageSource PosterImage => SafeImage.From(Logo);
        /// <summary>
        /// Movie rating wins when both Movie and Series are set; with neither, null is passed to
        /// Ratings.Badge.
        /// </summary>
        public string RatingText => Ratings.Badge(Movie?.Rating ?? Series?.Rating);
        public Visibility RatingVis => RatingText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The setting is read on every get, so toggling AdvancedUi affects only later reads. The
        /// gradient depends on Title alone.
        /// </summary>
        public Brush Fallback => SettingsStore.Current.AdvancedUi ? Services.Glass.TitleGradient(Title, 1d) : (Brush)Application.Current.Resources["CardBrush"];
        public Brush BadgeBrush
        {
            get
            {
                // Any other Kind, including the empty default, gets the last colour.
                Color c = Kind switch
                {
                    "live" => ColorHelper.FromArgb(255, 229, 72, 77),
                    "movie" => ColorHelper.FromArgb(255, 59, 130, 246),
                    "series" => ColorHelper.FromArgb(255, 139, 92, 246),
                    "category" => ColorHelper.FromArgb(255, 245, 158, 11),
                    _ => ColorHelper.FromArgb(255, 68, 214, 255),
                };
                // Each read allocates a new brush.
                return new SolidColorBrush(c);
            }
        }
    }

    public sealed class SearchSection {
        public string Title { get; set; } = "";
        public System.Collections.Generic.List<SearchHit> Items { get; set; } = new();
    }
}
