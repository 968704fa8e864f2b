/*
 * Tests two settings effects: ResolveStreamUrl rewriting the ending of live addresses according to
 * SettingsStore.Current.StreamFormat, and HiddenStore keeping a set of hidden channel ids for each
 * provider. The first test restores the format in finally. The second deletes hidden.json before
 * it starts.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

/// <summary>What the settings screen's controls reach: the live stream format and the hidden channels.</summary>
public class SettingsTests
{
    [Fact]
    public void Stream_format_switches_only_the_ending()
    {
        var old = SettingsStore.Current.StreamFormat;
        try
        {
            SettingsStore.Current.StreamFormat = "hls";
            // "hls" turns a live ".TS" ending into ".m3u8" whatever its case, and keeps the host
            // and port.
            Assert.Equal("http://h:80/live/u/p/1.m3u8", SettingsStore.ResolveStreamUrl("http://h:80/live/u/p/1.TS"));
            Assert.Equal("http://h/live/u/p/1.m3u8", SettingsStore.ResolveStreamUrl("http://h/live/u/p/1.m3u8"));
            // A movie address keeps its .mkv ending under "hls".
            Assert.Equal("http://h/movie/u/p/2.mkv", SettingsStore.ResolveStreamUrl("http://h/movie/u/p/2.mkv"));
            SettingsStore.Current.StreamFormat = "ts";
            Assert.Equal("http://h/live/u/p/1.ts", SettingsStore.ResolveStreamUrl("http://h/live/u/p/1.m3u8"));
            Assert.Equal("http://h/live/u/p/1.ts", SettingsStore.ResolveStreamUrl("http://h/live/u/p/1.ts"));
            SettingsStore.Current.StreamFormat = "m3u8";   // not a value the screen writes: no change
            Assert.Equal("http://h/live/u/p/1.ts", SettingsStore.ResolveStreamUrl("http://h/live/u/p/1.ts"));
        }
        finally { SettingsStore.Current.StreamFormat = old; }
    }

    [Fact]
    public void Hidden_channels_are_counted_and_shown_again_per_provider()
    {
        var a = new Provider { Type = "xtream", PortalUrl = "http://a.tv", Username = "u", Password = "p" };
        var b = new Provider { Type = "xtream", PortalUrl = "http://b.tv", Username = "u", Password = "p" };
        File.Delete(Path.Combine(TestData.AppDir, "hidden.json"));
        AppState.Provider = a;
        // Hiding 5 twice counts once, so a has two hidden ids: 5 and 7.
        HiddenStore.Hide(5); HiddenStore.Hide(5); HiddenStore.Hide(7);
        Assert.Equal(2, HiddenStore.Count());
        AppState.Provider = b;
        // b has the same user and password as a but a different portal, and starts with nothing
        // hidden.
        Assert.Equal(0, HiddenStore.Count());
        HiddenStore.Hide(9);
        AppState.Provider = a;
        // Clear under a empties only a's set, so b still holds 9.
        HiddenStore.Clear();
        Assert.Equal(0, HiddenStore.Count());
        AppState.Provider = b;
        Assert.Equal(new HashSet<int> { 9 }, HiddenStore.Current());
    }
}
