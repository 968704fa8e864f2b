/*
 * Runs the app's catalogue, info, guide, account-info, diagnosis and probe code against a Stub's
 * Xtream panel. Several tests dispose the Stub on purpose, so that later calls meet a panel that
 * no longer answers; this checks the disk cache and the Offline diagnosis. AppState.Catalog is
 * shared, and the catalogue tests start from ClearAll.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>The IPTV provider's jobs, through the app's classes against the Xtream panel stand-in.</summary>
public class CatalogueTests
{
    private static readonly FentelinApi Api = AppState.Api;

    [Fact]
    public async Task Catalogues_load_cache_to_disk_and_are_served_from_the_cache_when_the_panel_is_gone()
    {
        // Clear later empties only memory, since the reads after it still succeed from disk with
        // the panel gone.
        var catalog = AppState.Catalog;
        catalog.ClearAll();
        Provider p;
        // Joins one field of each item with spaces, so whole lists compare as one string.
        string Urls<T>(IEnumerable<T> items, Func<T, object?> f) => string.Join(" ", items.Select(f));
        string live, movies;
        using (var s = new Stub())
        {
            p = s.Provider;
            var (liveCats, chans) = await catalog.GetLiveAsync(p);
            var (vodCats, vod) = await catalog.GetMoviesAsync(p);
            var (serCats, series) = await catalog.GetSeriesAsync(p);
            live = Urls(chans, c => c.StreamUrl);
            movies = Urls(vod, m => m.StreamUrl);
            // Live URLs take the form {portal}/live/{user}/{pass}/{id}.ts.
            Assert.Equal($"{s.Url}/live/u1/p1/11.ts {s.Url}/live/u1/p1/12.ts", live);
            Assert.Equal($"{s.Url}/movie/u1/p1/21.mkv {s.Url}/movie/u1/p1/22.mp4", movies);   // no extension: mp4
            Assert.Equal(("News", "Adult 18+", "Show", 31), (liveCats[0].CategoryName, vodCats[1].CategoryName, series[0].Name, series[0].SeriesId));
            Assert.Equal("Crime", Assert.Single(serCats).CategoryName);
            // One category on its own.
            Assert.Equal("Beta", Assert.Single(await catalog.MovieCategoryAsync(p, "12")).Name);
            // Loading one category on its own left the movie count at 2.
            Assert.Equal((2, 2, 1), (catalog.LiveCount, catalog.MovieCount, catalog.SeriesCount));
        }
        // Panel gone: a forced refresh keeps what is loaded; a fresh start reads the disk cache.
        Assert.Equal(live, Urls((await catalog.GetLiveAsync(p, force: true)).Items, c => c.StreamUrl));
        // With memory emptied and the panel gone, these reads come from the disk cache.
        catalog.Clear();
        Assert.Equal(movies, Urls((await catalog.GetMoviesAsync(p)).Items, m => m.StreamUrl));
        Assert.Equal(live, Urls((await catalog.GetLiveAsync(p)).Items, c => c.StreamUrl));
        Assert.Equal("Show", Assert.Single((await catalog.GetSeriesAsync(p)).Items).Name);
    }

    [Fact]
    public async Task A_refresh_for_the_previous_provider_that_lands_late_leaves_the_new_ones_lists()
    {
        var catalog = AppState.Catalog;
        catalog.ClearAll();
        // The Fault server's reply waits on answer.Task, so the forced refresh for the old
        // provider is still running while the new provider loads.
        var answer = new TaskCompletionSource();
        using var late = new Fault(200, """[{ "stream_id": 91, "name": "Old" }]""", answer.Task);
        using var s = new Stub();
        // Not awaited yet, so it completes only after the new provider's list is in place.
        var pending = catalog.GetLiveAsync(new Provider { Type = "xtream", PortalUrl = late.Url, Username = "u1", Password = "p1" }, force: true);
        Assert.Equal(2, (await catalog.GetLiveAsync(s.Provider)).Items.Count);
        // Releases the late reply. Its one-item list must replace neither the in-memory lists nor
        // the disk copy checked after Clear.
        answer.SetResult();
        await pending;
        Assert.Equal("One Two", string.Join(" ", (await catalog.GetLiveAsync(s.Provider)).Items.Select(c => c.Name)));
        catalog.Clear();
        Assert.Equal("One Two", string.Join(" ", (await catalog.GetLiveAsync(s.Provider)).Items.Select(c => c.Name)));   // and on disk
    }

    [Fact]
    public async Task Movie_info_and_series_info_with_episode_urls()
    {
        using var s = new Stub();
        var info = await Api.GetVodInfoAsync(s.Provider, 21);
        Assert.Equal(("2019", "Desc", "http://img.test/b.jpg", "abc", "7.5"), (info!.Year, info.PlotText, info.Backdrop, info.Trailer, info.Rating));
        Assert.Null(await Api.GetVodInfoAsync(s.Provider, 99));   // panels answer [] for an unknown id

        var (meta, eps) = await Api.GetSeriesInfoAsync(s.Provider, 31);
        Assert.Equal(("2020", "8"), (meta!.Year, meta.Rating));
        // Episode URLs use /series/ with each episode's own container.
        Assert.Equal($"{s.Url}/series/u1/p1/311.mp4 {s.Url}/series/u1/p1/321.mkv", string.Join(" ", eps.Select(e => e.StreamUrl)));
        // Display is S{season}E{episode}, two spaces, then the title.
        Assert.Equal("S1E1  E1|S2E1  F1", string.Join("|", eps.Select(e => e.Display)));
    }

    [Fact]
    public async Task Guide_is_decoded_and_a_finished_programme_has_a_catchup_url_the_panel_serves()
    {
        using var s = new Stub();
        var guide = await Api.GetFullEpgAsync(s.Provider, 11);
        // Titles come back decoded, non-ASCII letters included.
        Assert.Equal("Past Ünï|Now|Next", string.Join("|", guide.Select(e => e.Title)));
        Assert.Equal("Was on", guide[0].Description);
        // Only the finished programme can be caught up, and the current one is tagged LIVE.
        Assert.Equal((true, false, false), (guide[0].CanCatchup, guide[1].CanCatchup, guide[2].CanCatchup));
        Assert.Equal("● LIVE", guide[1].TagText);
        // The short guide leaves out the finished programme.
        Assert.Equal("Now|Next", string.Join("|", (await Api.GetShortEpgAsync(s.Provider, 11)).Select(e => e.Title)));

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // fi-FI uses "." as its time separator, so the URL must still come out in the invariant
        // HH-mm form. The culture is restored straight after, so it does not leak into other code.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");   // time separator "."
        var url = FentelinApi.TimeshiftUrl(s.Provider, 11, guide[0].Start!.Value, guide[0].Stop!.Value);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        var start = guide[0].Start!.Value.LocalDateTime.ToString("yyyy-MM-dd:HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal($"{s.Url}/timeshift/u1/p1/60/{start}/11.ts", url);
        using var http = new HttpClient();
        var bytes = await http.GetByteArrayAsync(url);
        Assert.Equal(0x47, bytes[0]);   // MPEG-TS
    }

    [Fact]
    public async Task Playlist_info_and_the_diagnosis_kinds()
    {
        Provider p;
        using (var s = new Stub())
        {
            p = s.Provider;
            AppState.Provider = p;
            // Fills the Playlist* fields from the panel's account info for AppState.Provider.
            await AppState.RefreshPlaylistInfoAsync();
            Assert.Equal(("Active", 4102444800L, true, "3", "0"),
                (AppState.PlaylistStatus, AppState.PlaylistExpiry, AppState.PlaylistIsTrial, AppState.PlaylistMaxCons, AppState.PlaylistActiveCons));

            Assert.Equal(ProviderIssue.StreamOnly, (await ProviderDiagnosis.RunAsync(p)).Kind);   // the line is fine
            // A wrong password gives Unauthorized. User "old" gives Expired with a detail ending
            // in the expiry year.
            Assert.Equal(ProviderIssue.Unauthorized, (await ProviderDiagnosis.RunAsync(s.Xtream("u1", "bad"))).Kind);
            var expired = await ProviderDiagnosis.RunAsync(s.Xtream("old", "p"));
            Assert.Equal(ProviderIssue.Expired, expired.Kind);
            Assert.EndsWith(", 2020", expired.Detail);   // the expiry date, not just the status
            // An M3U link is only reachable or not; with nothing to probe it is a raw M3U.
            var m3u = new Provider { Type = "m3u", M3uUrl = s.Url + "/get.php?username=u1&password=p1" };
            Assert.Equal(ProviderIssue.StreamOnly, (await ProviderDiagnosis.RunAsync(m3u)).Kind);
            Assert.Equal(ProviderIssue.RawM3u, (await ProviderDiagnosis.RunAsync(new Provider { Type = "m3u" })).Kind);
        }
        // The Stub is disposed, so the same provider is now diagnosed Offline.
        var down = await ProviderDiagnosis.RunAsync(p);
        Assert.Equal((ProviderIssue.Offline, true), (down.Kind, down.Detail!.EndsWith("Server not found / connection refused")));
    }

    [Fact]
    public async Task Probe_passes_a_good_playlist_and_names_what_is_wrong_with_a_bad_one()
    {
        using var s = new Stub();
        // Success is (true, null). Each failure gets its own message, and the unknown-host message
        // names the portal URL or the M3U link depending on the provider type.
        Assert.Equal((true, null), await Api.ProbePlaylistAsync(s.Provider));
        Assert.Equal((true, null), await Api.ProbePlaylistAsync(new Provider { Type = "m3u", M3uUrl = s.Url + "/get.php?username=u1&password=p1" }));
        Assert.StartsWith("Login failed.", (await Api.ProbePlaylistAsync(s.Xtream("u1", "bad"))).Error);
        Assert.Equal((false, "This subscription has expired or was disabled by your provider."), await Api.ProbePlaylistAsync(s.Xtream("old", "p")));
        var nowhere = new Provider { Type = "xtream", PortalUrl = "http://no-such-host.invalid", Username = "u", Password = "p" };
        Assert.Equal((false, "Server not found. Check the portal URL spelling."), await Api.ProbePlaylistAsync(nowhere));
        Assert.Equal((false, "Server not found. Check the M3U link spelling."),
            await Api.ProbePlaylistAsync(new Provider { Type = "m3u", M3uUrl = "http://no-such-host.invalid/get.php" }));
    }
}
