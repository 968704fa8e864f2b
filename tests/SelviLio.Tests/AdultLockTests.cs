/*
 * Covers AdultLock's word matching, the hiding of adult categories depending on parental settings
 * and unlock state, the relock when the provider changes, and stream id extraction from URLs.
 * Unlocked and the parental settings are static and shared, so each test sets up the state it
 * needs.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class AdultLockTests
{
    /// <summary>
    /// Sets the static Unlocked property to true through reflection, with a null target because the
    /// property is static.
    /// </summary>
    static void Unlock() => typeof(AdultLock).GetProperty(nameof(AdultLock.Unlocked))!.SetValue(null, true);

    /// <summary>
    /// "Essex" holds "sex" yet is not adult, so a match inside a longer word does not count.
    /// </summary>
    [Theory]
    [InlineData("XXX Movies", true)]
    [InlineData("VOD 18+", true)]
    [InlineData("Hot Sex", true)]
    [InlineData("UK: Essex Radio", false)]
    [InlineData("Kids", false)]
    [InlineData(null, false)]
    public void IsAdult_matches_the_word_list_in_any_case(string? name, bool adult) =>
        Assert.Equal(adult, AdultLock.IsAdult(name));

    [Fact]
    public void Hide_drops_adult_categories_only_while_locked()
    {
        var cats = new[] { new XtreamCategory { CategoryId = "1", CategoryName = "Movies" }, new XtreamCategory { CategoryId = "9", CategoryName = "Adult" } };
        // Each item pairs a label with a category id. "c" has no category and is shown in every
        // case.
        var items = new[] { ("a", "1"), ("b", "9"), ("c", (string?)null) };
        string Shown() => string.Concat(AdultLock.Hide(items, cats, i => i.Item2).Select(i => i.Item1));
        var s = SettingsStore.Current;
        // Hiding needs parental control on and a non-empty PIN; turning either off below shows
        // everything.
        s.ParentalEnabled = true; s.ParentalPin = "0000";
        AdultLock.Relock();
        Assert.Equal("ac", Shown());
        Unlock();
        Assert.Equal("abc", Shown());
        AdultLock.Relock();
        Assert.Equal("ac", Shown());
        s.ParentalEnabled = false;
        Assert.Equal("abc", Shown());
        s.ParentalEnabled = true; s.ParentalPin = "";
        Assert.Equal("abc", Shown());
        // Puts the PIN back because SettingsStore.Current is shared with other tests.
        s.ParentalPin = "0000";
    }

    [Fact]
    public void Loading_another_provider_relocks_but_the_same_account_does_not()
    {
        AppState.Provider = new Provider { Type = "xtream", PortalUrl = "http://a.tv", Username = "u", Password = "p" };
        Unlock();
        // Same host and credentials as an M3U get.php link: the setter stores it as xtream, and it
        // counts as the same account, so the lock stays open.
        AppState.Provider = new Provider { Type = "m3u", M3uUrl = "http://a.tv/get.php?username=u&password=p" };
        Assert.Equal(("xtream", true), (AppState.Provider!.Type, AdultLock.Unlocked));
        AppState.Provider = new Provider { Type = "xtream", PortalUrl = "http://b.tv", Username = "u", Password = "p" };
        Assert.False(AdultLock.Unlocked);
    }

    [Fact]
    public void IdFromUrl_takes_xtream_stream_ids_and_the_M3U_id_of_other_urls()
    {
        // The id is the last path segment up to its first dot ("9.1.mp4" gives "9"), and the
        // /movie/, /live/, /series/ check ignores case. Other URLs are trimmed and hashed by
        // M3uParser.IdOf.
        Assert.Equal("77", AdultLock.IdFromUrl("http://h.tv/movie/u/p/77.mkv"));
        Assert.Equal("5", AdultLock.IdFromUrl("HTTP://h.tv/LIVE/u/p/5"));
        Assert.Equal("9", AdultLock.IdFromUrl("http://h.tv/series/u/p/9.1.mp4"));
        Assert.Equal(M3uParser.IdOf("http://cdn.tv/a/b.m3u8").ToString(), AdultLock.IdFromUrl(" http://cdn.tv/a/b.m3u8 "));
        Assert.Equal(1678518572, M3uParser.IdOf("a"));   // FNV-1a("a") = 0xe40c292c, sign bit cleared
    }
}
