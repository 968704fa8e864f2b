/*
 * Tests small static rules with no shared state: the provider key hash, scheme and credential
 * rewriting of URLs, rating parsing and ranking, list sorting, and version comparison.
 */
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class ProviderRulesTests
{
    [Fact]
    public void ProviderKey_is_fnv1a_64_over_portal_bar_user_in_lower_hex()
    {
        // Builds the expected 64-bit FNV-1a by hand. It starts from the offset basis, then XORs in
        // each char and multiplies by the prime, wrapping in ulong; the key is the lowercase hex
        // of the result.
        ulong h = 14695981039346656037UL;
        foreach (char c in "http://a|u") { h ^= c; h *= 1099511628211UL; }
        Assert.Equal(h.ToString("x"), ProviderKey.For(new Provider { PortalUrl = "http://a", Username = "u" }));
        // The separator keeps ("ab","c") apart from ("a","bc").
        Assert.NotEqual(ProviderKey.Of("ab", "c"), ProviderKey.Of("a", "bc"));
    }

    /// <summary>
    /// A TLS URL with port 8080 or 80 becomes http; with no port or with 443 it stays https, and an
    /// empty string comes back empty.
    /// </summary>
    [Theory]
    [InlineData("https://p.tv:8080/x", "http://p.tv:8080/x")]
    [InlineData("https://p.tv:80", "http://p.tv:80")]
    [InlineData("https://p.tv", "https://p.tv")]          // no port stays TLS
    [InlineData("https://p.tv:443/", "https://p.tv:443/")]
    [InlineData("http://p.tv:8080", "http://p.tv:8080")]
    [InlineData("", "")]
    public void NormalizeApiScheme_drops_tls_only_on_plain_http_ports(string given, string expected) =>
        Assert.Equal(expected, ProviderUrl.NormalizeApiScheme(given));

    [Fact]
    public void RebindToProvider_keeps_kind_and_id_and_takes_the_current_credentials()
    {
        var p = new Provider { PortalUrl = "https://new.tv:8080/", Username = "nu", Password = "np" };
        // The kind segment is matched regardless of case and written lowercase. Host and
        // credentials come from the provider, and the scheme is normalized because the portal uses
        // port 8080.
        Assert.Equal("http://new.tv:8080/movie/nu/np/77.mkv", ProviderUrl.RebindToProvider("http://old.tv/MOVIE/ou/op/77.mkv", p));
        // Unknown shapes and missing credentials only get their scheme normalized.
        Assert.Equal("http://x.tv:80/get.php", ProviderUrl.RebindToProvider("https://x.tv:80/get.php", p));
        Assert.Equal("http://old.tv/live/u/p/1.ts", ProviderUrl.RebindToProvider("http://old.tv/live/u/p/1.ts", new Provider { PortalUrl = "http://n" }));
    }

    [Fact]
    public void Ratings_parse_invariant_0_to_10_and_order_the_top_pool()
    {
        Assert.Equal(7.8, Ratings.Of("7.8"));
        Assert.Equal(0, Ratings.Of("7,5"));
        Assert.Equal(0, Ratings.Of("11"));
        Assert.Equal(0, Ratings.Of(""));
        Assert.Equal("★ 7.8", Ratings.Badge("7.84"));
        Assert.Equal("", Ratings.Badge(null!));
        Assert.True(Ratings.Passes("", 0));
        Assert.False(Ratings.Passes("6.9", 7));
        // Unrated d drops out, the perfect 10 goes last, and the two 8.1 entries rank by the third
        // field, higher first, so f (5) precedes c (2).
        var pool = Ratings.Top(new[] { ("a", "7.8", 1), ("b", "10", 9), ("c", "8.1", 2), ("d", "", 3), ("f", "8.1", 5) },
                               i => i.Item2, i => i.Item3);
        Assert.Equal("fcab", string.Concat(pool.Select(i => i.Item1)));
        Assert.StartsWith("PASS parse\nPASS badge\nPASS passes\nPASS topOrder\nPASS storeFlag", Ratings.SelfTest());
    }

    [Fact]
    public void Sorter_orders_by_key_with_perfect_tens_after_the_rest()
    {
        var items = new[] { ("b", 2, "10"), ("A", 3, "7.5"), ("c", 1, "8") };
        // "number" follows Item2 ascending and "latest" follows it descending. "az" compares names
        // regardless of case, and "rating" puts c (8) before A (7.5), with the 10 last.
        string Order(string key) => string.Concat(Sorter.Apply(items, key, i => i.Item1, i => i.Item2, i => i.Item3).Select(i => i.Item1));
        Assert.Equal("cbA", Order("number"));
        Assert.Equal("Abc", Order("latest"));
        Assert.Equal("Abc", Order("az"));
        Assert.Equal("cbA", Order("za"));
        Assert.Equal("cAb", Order("rating"));
        Assert.Equal("bAc", Order("provider"));   // unknown keys keep the provider's order
    }

    [Fact]
    public void IsNewer_compares_numeric_parts()
    {
        // Parts compare as numbers, so 10 beats 9 and 52 beats 5; a leading v is ignored.
        Assert.True(AppUpdater.IsNewer("1.0.10", "1.0.9"));
        Assert.True(AppUpdater.IsNewer("v1.1", "1.0.52"));
        Assert.False(AppUpdater.IsNewer("1.0.52", "1.0.52.0"));
        Assert.False(AppUpdater.IsNewer("1.0.5", "1.0.52"));
    }
}
