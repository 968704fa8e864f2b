/*
 * Tests the static rules for live TV: the order in which LivePage lists a category's channels, and
 * which channel MainWindow plays at start. The order test sets global state (provider, parental
 * control, adult lock, hidden channels, saved drag order) and restores sort and parental settings
 * in finally.
 */
using SelviLio.Models;
using SelviLio.Pages;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class LiveTests
{
    /// <summary>
    /// Each channel's id is in its stream URL, and Ids turns a result into a comma list of ids.
    /// </summary>
    static Channel Ch(int id, string name, string cat) => new() { StreamId = id, Name = name, CategoryId = cat, StreamUrl = $"http://p.test/live/u/p/{id}.ts" };
    static string Ids(List<Channel> l) => string.Join(",", l.Select(c => c.StreamId));

    [Fact]
    public void A_category_shows_the_saved_order_then_SortLive_without_hidden_or_adult_channels()
    {
        foreach (var f in new[] { "hidden.json", "channel_order.json" }) File.Delete(Path.Combine(TestData.AppDir, f));
        AppState.Provider = new Provider { Type = "xtream", PortalUrl = "http://p.test", Username = "u", Password = "p" };
        SettingsStore.Current.ParentalEnabled = true;
        AdultLock.Relock();
        List<XtreamCategory> cats = [new() { CategoryId = "1", CategoryName = "News" }, new() { CategoryId = "2", CategoryName = "Sports" },
                                     new() { CategoryId = "9", CategoryName = "XXX Adult" }];
        List<Channel> chans = [Ch(5, "Echo", "1"), Ch(3, "alpha", "1"), Ch(9, "After dark", "9"), Ch(8, "Delta", "2"), Ch(4, "Charlie", "1"), Ch(7, "Bravo", "2")];
        try
        {
            SettingsStore.Current.SortLive = "added";
            Assert.Equal("5,3,8,4,7", Ids(LivePage.Order(chans, cats, "all")));   // the provider's order, adult left out
            SettingsStore.Current.SortLive = "name";
            // Name order ignores case: alpha comes before Bravo. Channel 9 of the adult category
            // stays out while parental control is on.
            Assert.Equal("3,7,4,8,5", Ids(LivePage.Order(chans, cats, "all")));
            Assert.Equal("3,4,5", Ids(LivePage.Order(chans, cats, "1")));
            // A dragged order comes first, the rest follows by name; a hidden channel is gone.
            ChannelOrderStore.Save([5, 8, 3]);
            HiddenStore.Hide(4);
            // Hidden channel 4 is gone. "all" gives the dragged 5,8,3 and then 7, and category 1
            // keeps only 5 and 3 in dragged order.
            Assert.Equal("5,8,3,7", Ids(LivePage.Order(chans, cats, "all")));
            Assert.Equal("5,3", Ids(LivePage.Order(chans, cats, "1")));
            SettingsStore.Current.ParentalEnabled = false;
            Assert.Equal("9", Ids(LivePage.Order(chans, cats, "9")));
        }
        finally
        {
            SettingsStore.Current.ParentalEnabled = true;
            SettingsStore.Current.SortLive = "added";
        }
    }

    /// <summary>
    /// The first case shows AutoPlayLast is on in a new AppSettings; an empty one has no saved
    /// channel, so it gives null.
    /// </summary>
    [Fact]
    public void At_start_the_last_channel_plays_when_AutoPlayLast_is_on_and_one_is_saved()
    {
        var s = new AppSettings { LastChannelUrl = "http://p.test/live/u/p/5.ts", LastChannelName = "Echo" };
        Assert.Equal(("http://p.test/live/u/p/5.ts", "Echo"), MainWindow.StartChannel(s));
        s.AutoPlayLast = false;
        Assert.Null(MainWindow.StartChannel(s));
        Assert.Null(MainWindow.StartChannel(new AppSettings()));
    }
}
