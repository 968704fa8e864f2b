/*
 * Tests RecentsStore and FavoritesStore: their order, de-duplication, the 60-entry cap, separation
 * by provider, and how often FavoritesStore.Changed is raised. Fresh deletes both JSON files,
 * turns incognito off and selects PA, so each test starts with empty lists. Switching
 * AppState.Provider between PA and PB shows that each store reads and writes only the current
 * provider's entries.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class UserListsTests
{
    /// <summary>
    /// PA and PB differ only in their portal address, and that alone keeps their lists apart.
    /// </summary>
    static readonly Provider PA = new() { Type = "xtream", PortalUrl = "http://a.tv", Username = "u", Password = "p" };
    static readonly Provider PB = new() { Type = "xtream", PortalUrl = "http://b.tv", Username = "u", Password = "p" };

    static void Fresh()
    {
        foreach (var f in new[] { "recents.json", "favorites.json" }) File.Delete(Path.Combine(TestData.AppDir, f));
        SettingsStore.Current.IncognitoRecents = false;
        AppState.Provider = PA;
    }
    static string Urls(List<UserItem> l) => string.Join(",", l.Select(i => i.Url));

    [Fact]
    public void Recents_are_newest_first_one_per_url_and_one_per_series()
    {
        Fresh();
        RecentsStore.Add("movie", "M1", "m1", null);
        RecentsStore.Add("series", "S E1", "e1", null, "5");
        RecentsStore.Add("movie", "M2", "m2", null);
        RecentsStore.Add("movie", "M1", "m1", null);
        RecentsStore.Add("series", "S E2", "e2", null, "5");
        // M1 added again moves to the front and replaces its older entry. e2 shares series id "5"
        // with e1 and replaces it. That leaves e2, m1, m2.
        Assert.Equal("e2,m1,m2", Urls(RecentsStore.All()));
        RecentsStore.Remove("m2");
        SettingsStore.Current.IncognitoRecents = true;
        // While IncognitoRecents is on, Add records nothing, so m3 never appears.
        RecentsStore.Add("movie", "M3", "m3", null);
        Assert.Equal("e2,m1", Urls(RecentsStore.All()));
        // Each entry is stamped with ProviderKey.For of the provider that was current when it was
        // added.
        Assert.Equal(ProviderKey.For(PA), RecentsStore.All()[0].Provider);
    }

    [Fact]
    public void Recents_are_kept_per_provider_and_capped_at_60()
    {
        Fresh();
        RecentsStore.Add("movie", "A", "shared", null);
        AppState.Provider = PB;
        Assert.Empty(RecentsStore.All());
        RecentsStore.Add("movie", "B", "shared", null);
        // Removing "shared" under PB leaves PA's entry with the same address.
        RecentsStore.Remove("shared");
        RecentsStore.Add("live", "B", "b", null);
        AppState.Provider = PA;
        Assert.Equal("shared", Urls(RecentsStore.All()));
        // Clear under PA leaves PB's "b".
        RecentsStore.Clear();
        AppState.Provider = PB;
        Assert.Equal("b", Urls(RecentsStore.All()));
        for (int i = 0; i < 60; i++) RecentsStore.Add("live", "", "l" + i, null);
        Assert.Equal(60, RecentsStore.All().Count);
        Assert.Equal("l59", RecentsStore.All()[0].Url);
        // Sixty newer adds on top of "b" push it past the cap, so the oldest entry is dropped and
        // l59 leads.
        Assert.DoesNotContain(RecentsStore.All(), i => i.Url == "b");
    }

    [Fact]
    public void Favorites_toggle_and_reorder_per_provider_and_raise_Changed()
    {
        Fresh();
        int changed = 0;
        Action count = () => changed++;
        FavoritesStore.Changed += count;
        try
        {
            // Toggle returns true when it adds an entry and false when it removes one.
            Assert.True(FavoritesStore.Toggle("live", "A", "a", null));
            FavoritesStore.Toggle("live", "B", "b", null);
            FavoritesStore.Toggle("live", "C", "c", null);
            Assert.Equal("c,b,a", Urls(FavoritesStore.All()));
            // The listed addresses come first in the given order, skipping the unknown "zz" and
            // the repeated "a". Favourites that are not listed, here b, follow.
            FavoritesStore.SaveOrder(new[] { "a", "zz", "c", "a" });
            Assert.Equal("a,c,b", Urls(FavoritesStore.All()));
            Assert.False(FavoritesStore.Toggle("live", "C", "c", null));
            AppState.Provider = PB;
            Assert.False(FavoritesStore.IsFav("a"));
            FavoritesStore.Toggle("live", "A", "a", null);
            FavoritesStore.SaveOrder(new[] { "a" });
            FavoritesStore.Remove("a");
            Assert.Empty(FavoritesStore.All());
            AppState.Provider = PA;
            Assert.Equal("a,b", Urls(FavoritesStore.All()));
            FavoritesStore.Clear();
            Assert.Empty(FavoritesStore.All());
            // Traced: three adds, SaveOrder and one removal under PA make 5. An add, SaveOrder and
            // Remove under PB make 8. Clear makes 9. IsFav and All add nothing.
            Assert.Equal(9, changed);
        }
        finally { FavoritesStore.Changed -= count; }
    }

    [Fact]
    public void AddRestored_appends_only_missing_urls_newest_first_for_the_current_provider()
    {
        Fresh();
        FavoritesStore.Toggle("live", "A", "a", null);
        // "a" is already a favourite and is skipped. "old" and "new" are appended after it, newest
        // first, even though "new" names another provider. The result is a, new, old.
        FavoritesStore.AddRestored(new[] { new UserItem { Url = "old", AddedAt = 1 }, new UserItem { Url = "a", AddedAt = 9 },
                                           new UserItem { Url = "new", AddedAt = 5, Provider = "other" } });
        Assert.Equal("a,new,old", Urls(FavoritesStore.All()));
    }
}
