/*
 * Tests the player's static rules: where a title starts, what leaving keeps, what follows the end
 * of a title or episode, and how a saved episode is mapped onto the current provider's series. The
 * tests share SettingsStore.Current and AppState, so each one starts with Fresh, which clears
 * resume points, lengths and watched marks and drops any episode queue.
 */
using SelviLio.Models;
using SelviLio.Pages;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>The player's decisions, through the static rules PlayerPage and MainWindow call.</summary>
public class PlayerTests
{
    const string Movie = "http://a.tv/movie/u/p/77.mkv", Live = "http://a.tv/live/u/p/11.ts";
    static AppSettings S => SettingsStore.Current;

    static void Fresh()
    {
        S.VodResume = true; S.Resume = new(); S.ResumeLen = new(); S.Watched = new();
        SettingsStore.SaveResume("fresh", 0);   // drops the store's cached identity map
        AppState.CurrentEpisodes = null;
    }

    [Fact]
    public void A_title_starts_at_its_saved_point_unless_resume_is_off_and_a_live_channel_never_resumes()
    {
        Fresh();
        // Both URLs are saved the same way, yet StartAt gives 0 for the live one, and 0 for every
        // title once VodResume is off.
        SettingsStore.SaveResume(Movie, 600_000, 6_000_000);
        SettingsStore.SaveResume(Live, 60_000);
        Assert.Equal((600_000L, 0L), (PlayerPage.StartAt(Movie), PlayerPage.StartAt(Live)));
        S.VodResume = false;
        Assert.Equal(0, PlayerPage.StartAt(Movie));
        S.VodResume = true;
    }

    [Fact]
    public void Leaving_keeps_the_point_with_its_length_and_the_end_marks_the_title_watched()
    {
        Fresh();
        PlayerPage.Keep(Movie, 600_000, 6_000_000);
        PlayerPage.Keep(Live, 60_000, 0);                        // a live channel keeps nothing
        PlayerPage.Keep("http://a.tv/movie/u/p/78.mkv", -1, 0);  // nor a title that never started
        // Only the movie row remains.
        Assert.Equal(new[] { Movie }, S.Resume.Keys);
        Assert.Equal((600_000L, 6_000_000L), (S.Resume[Movie], S.ResumeLen[Movie]));

        Assert.Null(PlayerPage.Ended(Movie));                    // one title: nothing follows
        Assert.True(SettingsStore.IsWatched(Movie));
        // The end also clears the resume point kept above.
        Assert.Equal(0, SettingsStore.GetResume(Movie));
        PlayerPage.Ended(Live);
        Assert.False(SettingsStore.IsWatched(Live));
    }

    [Fact]
    public void At_an_episode_end_the_next_one_starts_and_goes_to_recents_and_none_follows_the_last()
    {
        Fresh();
        S.IncognitoRecents = false;
        AppState.Provider = new Provider { Type = "xtream", PortalUrl = "http://a.tv", Username = "u", Password = "p" };
        RecentsStore.Clear();
        var queue = new List<Episode>
        {
            new() { Id = "1", Season = "1", EpisodeNum = 1, Title = "A", StreamUrl = "http://a.tv/series/u/p/1.mkv" },
            new() { Id = "2", Season = "1", EpisodeNum = 2, Title = "B", StreamUrl = "http://a.tv/series/u/p/2.mkv" },
        };
        // As MainWindow.PlaySeries leaves them.
        (AppState.CurrentEpisodes, AppState.CurrentEpisodeIndex, AppState.CurrentSeriesName, AppState.CurrentSeriesId, AppState.CurrentSeriesCover)
            = (queue, 0, "Show", "31", "http://img.test/c.jpg");

        // Ending episode A returns B and moves the index to 1. It also adds a series row to
        // recents, named as series, " - S1E2", two spaces and the title, with the series id and
        // cover.
        Assert.Same(queue[1], PlayerPage.Ended(queue[0].StreamUrl));
        Assert.Equal(1, AppState.CurrentEpisodeIndex);
        var r = RecentsStore.All()[0];
        Assert.Equal(("series", "Show - S1E2  B", queue[1].StreamUrl, "31", "http://img.test/c.jpg"), (r.Type, r.Name, r.Url, r.SeriesId, r.Cover));

        // After the last episode nothing follows, the index stays, and the episode is marked
        // watched.
        Assert.Null(PlayerPage.Ended(queue[1].StreamUrl));
        Assert.Equal(1, AppState.CurrentEpisodeIndex);
        Assert.True(SettingsStore.IsWatched(queue[1].StreamUrl));
        AppState.CurrentEpisodes = null;
    }

    [Fact]
    public async Task A_saved_episode_from_another_host_continues_its_series_on_the_current_provider()
    {
        Fresh();
        using var s = new Stub();
        var row = new UserItem { Type = "series", Name = "Show - S1E1  E1", Url = "http://old.tv:8080/series/x/y/311.mp4", SeriesId = "31" };

        // The saved row uses another host and other credentials. The queue comes back rebuilt on
        // the stub's URL with u1/p1, and index 0 is the saved episode, matched by its id 311.
        var (queue, index) = await MainWindow.SavedEpisodeAsync(row, s.Provider);
        Assert.Equal($"{s.Url}/series/u1/p1/311.mp4 {s.Url}/series/u1/p1/321.mkv", string.Join(" ", queue!.Select(e => e.StreamUrl)));
        Assert.Equal(0, index);
        // The saved episode was seen to its end (under the old host): the next one plays.
        SettingsStore.MarkWatched(row.Url);
        // The watched mark made under the old host is found, so the index moves past the saved
        // episode to 1.
        Assert.Equal(1, (await MainWindow.SavedEpisodeAsync(row, s.Provider)).Index);
        // A row the series does not hold plays its own URL.
        row.Url = "http://old.tv:8080/series/x/y/999.mp4";
        Assert.Null((await MainWindow.SavedEpisodeAsync(row, s.Provider)).Queue);
    }
}
