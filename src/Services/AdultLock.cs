/*
 * Hides adult-looking Xtream categories and their items behind the parental PIN, with a static
 * flag that keeps the unlock until Relock runs. IsAdult flags category names by keyword, AdultIds
 * turns a category list into an id set, and Hide and HideSavedAsync filter by that set only while
 * Locked is true. RequireAsync shows the PIN dialog and sets the flag.
 */
using SelviLio.Models;

namespace SelviLio.Services;

/// <summary>Guest-app Parental PIN. Hides categories whose name suggests adult,
/// and fronts the Xtream "Adult (18+)" lists with the PIN. Session-only unlock.</summary>
public static class AdultLock
{
    /// <summary>
    /// Static and not persisted; only RequireAsync sets it and only Relock clears it.
    /// </summary>
    public static bool Unlocked { get; private set; }
    /// <summary>Ends the session unlock, as when another provider is loaded.</summary>
    public static void Relock() => Unlocked = false;
    /// <summary>
    /// With parental control off or no stored PIN, nothing is locked and every filter passes items
    /// through.
    /// </summary>
    public static bool Locked => !Unlocked && SettingsStore.Current.ParentalEnabled
        && !string.IsNullOrEmpty(SettingsStore.Current.ParentalPin);

    // Substring matcher on the lower-cased category name, with a space before it so that an
    // entry with a leading space also matches a word at the start.
    static readonly string[] Words = {
        "xxx", "adult", "18+", "+18", "porn", " sex", "erotic"
    };

    public static bool IsAdult(string? name)
    {
        // Null becomes empty, and the leading space lets " sex" match a name that starts with it,
        // e.g. "Sex Films" becomes " sex films".
        var n = " " + (name ?? "").ToLowerInvariant();
        // A null or empty name leaves only the added space, so the length check rejects it before
        // any keyword test.
        return n.Length > 1 && Words.Any(w => n.Contains(w));
    }

    /// <summary>Category ids that match — drives hiding + saved/resume filtering.</summary>
    public static HashSet<string> AdultIds(IEnumerable<XtreamCategory>? cats) =>
        (cats ?? Enumerable.Empty<XtreamCategory>()).Where(c => IsAdult(c.CategoryName))
        .Select(c => c.CategoryId ?? "").ToHashSet();

    public static IEnumerable<T> Hide<T>(IEnumerable<T> items,
        IEnumerable<XtreamCategory> cats, Func<T, string?> categoryId)
    {
        if (!Locked) return items;
        var ids = AdultIds(cats);
        // With no adult categories the input is returned as is; an item whose selector yields null
        // is compared as an empty id.
        return ids.Count == 0 ? items : items.Where(i => !ids.Contains(categoryId(i) ?? ""));
    }

    /// <summary>Saved/Resume rows carry no category — resolve adult ids by loading the
    /// live/movie/series catalogs. If a category load fails, the list is returned
    /// unfiltered.</summary>
    public static async Task<List<UserItem>> HideSavedAsync(List<UserItem> items)
    {
        if (!Locked || items.Count == 0) return items;
        // Without an active provider no catalog can map ids, so rows pass unfiltered.
        var p = AppState.Provider; if (p is null) return items;
        var live = new HashSet<string>(); var movies = new HashSet<string>();
        var series = new HashSet<string>(); var covers = new HashSet<string>();
        try
        {
            if (items.Any(i => i.Type == "live"))
            {
                var (cats, chs) = await AppState.Catalog.GetLiveAsync(p);
                var ids = AdultIds(cats);
                foreach (var c in chs) if (ids.Contains(c.CategoryId ?? "")) live.Add(c.StreamId.ToString());
            }
            if (items.Any(i => i.Type == "movie"))
            {
                var (cats, vs) = await AppState.Catalog.GetMoviesAsync(p);
                var ids = AdultIds(cats);
                foreach (var v in vs) if (ids.Contains(v.CategoryId ?? "")) movies.Add(v.StreamId.ToString());
            }
            if (items.Any(i => i.Type == "series"))
            {
                var (cats, ss) = await AppState.Catalog.GetSeriesAsync(p);
                var ids = AdultIds(cats);
                foreach (var s in ss) if (ids.Contains(s.CategoryId ?? ""))
                { series.Add(s.SeriesId.ToString());
                    // Covers are kept so an episode row without a series id can still be matched
                    // to an adult series.
                    if (!string.IsNullOrEmpty(s.Cover)) covers.Add(s.Cover); }
            }
        }
        catch { return items; }          // resolution failed — leave Saved as-is

        // Live and movie rows compare the IdFromUrl result, e.g. ".../1234.ts?x=1" gives "1234". A
        // "series:<id>" row uses the text after the 7-character prefix; other series rows are
        // dropped when their SeriesId or Cover belongs to an adult series. Other types are kept.
        return items.Where(i => i.Type switch
        {
            "live"   => !live.Contains(IdFromUrl(i.Url)),
            "movie"  => !movies.Contains(IdFromUrl(i.Url)),
            "series" => i.Url.StartsWith("series:") ? !series.Contains(i.Url[7..])
                        : !((i.SeriesId != null && series.Contains(i.SeriesId))
                            || (i.Cover != null && covers.Contains(i.Cover))),
            _ => true
        }).ToList();
    }

    /// <summary>Stream id from a saved/resume row's URL. M3U rows resolve via the
    /// same IdOf identity the M3U provider uses.</summary>
    internal static string IdFromUrl(string url) => ProviderUrl.StreamIdentity(url) is null
        ? M3uParser.IdOf(url.Trim()).ToString()
        : url.Split('?')[0].TrimEnd('/')[(url.Split('?')[0].TrimEnd('/').LastIndexOf('/') + 1)..] is { } tail
          && tail.IndexOf('.') is var d && d > 0 ? tail[..d] : url.Split('?')[0].TrimEnd('/')[(url.Split('?')[0].TrimEnd('/').LastIndexOf('/') + 1)..];

    /// <summary>Prompt for the PIN; true when unlocked (now or already).</summary>
    public static async Task<bool> RequireAsync(Microsoft.UI.Xaml.XamlRoot root)
    {
        if (!Locked) return true;
        var box = new Microsoft.UI.Xaml.Controls.PasswordBox { PlaceholderText = "PIN (default 0000)", MaxLength = 8 };
        var err = new Microsoft.UI.Xaml.Controls.TextBlock
        { Text = "Wrong PIN - try again.", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x8D, 0x8D)),
          FontSize = 12, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog { Title = "Adult content locked",
            Content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Children = { box, err } },
            PrimaryButtonText = "Unlock", CloseButtonText = "Cancel", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary, XamlRoot = root };

        // The typed PIN is trimmed before comparison; the stored PIN is compared as it is.
        bool Check() => box.Password?.Trim() == SettingsStore.Current.ParentalPin;
        // Typing the correct PIN unlocks and closes the dialog without pressing Unlock; any edit
        // hides the earlier error.
        box.PasswordChanged += (_, _) => { err.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; if (Check()) { Unlocked = true; dlg.Hide(); } };
        // Keep the dialog open and show the error when the PIN is wrong.
        dlg.PrimaryButtonClick += (_, a) =>
        {
            if (Check()) { Unlocked = true; return; }
            // Cancelling the click keeps the dialog open and clears the box for another try.
            a.Cancel = true; err.Visibility = Microsoft.UI.Xaml.Visibility.Visible; box.Password = "";
        };

        await Dialogs.ShowAsync(dlg);
        // Cancel leaves Unlocked false, so this returns true only after a matching PIN.
        return Unlocked;
    }
}
