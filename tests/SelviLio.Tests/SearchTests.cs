/*
 * Tests the search page end to end. PrepareAsync loads lists for a provider from the server that
 * Stub runs, Find matches a query against those lists, and Hits flattens the result into one
 * string, so each assertion checks a whole result at once. Both tests clear the shared
 * AppState.Catalog first. The second test also turns the parental lock on and restores it in
 * finally.
 */
using SelviLio.Pages;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>Search everywhere, through the search page's own search over the stand-in panel's catalogue.</summary>
public class SearchTests
{
    /// <summary>
    /// Sections are joined with " | ", each written as its title followed by "Kind Badge Title" for
    /// every hit. The Movies part is always appended last, even when it is empty, so a query that
    /// finds nothing reads "Movies: ".
    /// </summary>
    static string Hits((List<SearchSection> Sections, List<Models.VodItem> Movies) r) =>
        string.Join(" | ", r.Sections.Select(s => s.Title + ": " + string.Join(", ", s.Items.Select(h => $"{h.Kind} {h.Badge} {h.Title}")))
                             .Append("Movies: " + string.Join(", ", r.Movies.Select(m => m.Name))));

    [Fact]
    public async Task A_query_finds_misspelt_titles_channels_series_and_categories()
    {
        AppState.Catalog.ClearAll();
        using var s = new Stub();
        var lists = await SearchPage.PrepareAsync(s.Provider);

        Assert.Equal("Movies: Alpha", Hits(SearchPage.Find(lists, "Alpa")));   // one letter missing
        var one = SearchPage.Find(lists, "one");
        // "one" matches the live channel One but none of the movies.
        Assert.Equal("Live TV: live LIVE One | Movies: ", Hits(one));
        // The hit carries a playable address built from the account u1/p1 and stream id 11, with a
        // .ts ending.
        Assert.Equal($"{s.Url}/live/u1/p1/11.ts", one.Sections[0].Items[0].Url);
        var show = SearchPage.Find(lists, "show");
        Assert.Equal("Series: series SERIES Show | Movies: ", Hits(show));
        // The series hit carries the series id from the data file, 31 for Show.
        Assert.Equal(31, show.Sections[0].Items[0].Series.SeriesId);

        var crime = SearchPage.Find(lists, "crime");
        Assert.Equal("Categories: category SERIES Crime | Movies: ", Hits(crime));
        // A category hit names the list it opens and the category id, here "series" and "20" for
        // Crime.
        Assert.Equal(("series", "20"), (crime.Sections[0].Items[0].Target, crime.Sections[0].Items[0].CategoryId));
        Assert.Equal("Categories: category LIVE TV News | Movies: ", Hits(SearchPage.Find(lists, "news")));

        Assert.Equal("Movies: ", Hits(SearchPage.Find(lists, "zzzz")));
        // With no provider, PrepareAsync still returns lists, and Find gives only the empty Movies
        // part.
        Assert.Equal("Movies: ", Hits(SearchPage.Find(await SearchPage.PrepareAsync(null), "alpha")));   // no playlist
    }

    [Fact]
    public async Task Adult_categories_and_titles_are_left_out_while_the_lock_is_on()
    {
        AppState.Catalog.ClearAll();
        using var s = new Stub();
        var settings = SettingsStore.Current;
        settings.ParentalEnabled = true; settings.ParentalPin = "0000";
        // Relock makes sure the searches start locked, whatever an earlier test left.
        AdultLock.Relock();
        try
        {
            var locked = await SearchPage.PrepareAsync(s.Provider);
            // Beta sits in category 12, "Adult 18+", so while locked both the title and the
            // category are missing. Alpha, in Drama, is still found.
            Assert.Equal("Movies: ", Hits(SearchPage.Find(locked, "beta")));
            Assert.Equal("Movies: ", Hits(SearchPage.Find(locked, "adult")));
            Assert.Equal("Movies: Alpha", Hits(SearchPage.Find(locked, "alpha")));

            // This opens the lock by setting AdultLock.Unlocked through reflection. PrepareAsync
            // is then run again, because the lists prepared while locked are searched as they
            // stand.
            typeof(AdultLock).GetProperty(nameof(AdultLock.Unlocked))!.SetValue(null, true);
            var open = await SearchPage.PrepareAsync(s.Provider);
            Assert.Equal("Movies: Beta", Hits(SearchPage.Find(open, "beta")));
            Assert.Equal("Categories: category MOVIES Adult 18+ | Movies: ", Hits(SearchPage.Find(open, "adult")));
        }
        finally { AdultLock.Relock(); settings.ParentalEnabled = false; }
    }
}
